// Stands in for the Unity engine's runtime services: Debug, Time, Screen, Application, JsonUtility (on Newtonsoft.Json),
// Gizmos (recorded in UnityHost.GizmoCalls), Resources (files in UnityHost.ResourcesFolder), the asset types
// (Texture2D, Sprite, Mesh, Material, Shader, AssetBundle), Animator, and the Android bridge, which fails off Android.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class Debug
    {
        static void Write(string level, object message)
        {
            string text = level + (message == null ? "Null" : message.ToString());
            Console.WriteLine(text);
        }
        public static void Log(object message) { Write("", message); }
        public static void LogError(object message) { Write("Error: ", message); }
        public static void LogException(Exception exception) { Write("Exception: ", exception); }
    }

    public static class Time
    {
        internal static double now;
        public static float time { get { return (float)now; } }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public struct Resolution
    {
        public int width, height;
        public override string ToString() { return width + " x " + height; }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static bool fullScreen { get; set; }
        public static Resolution[] resolutions { get; internal set; } = { new Resolution { width = 1920, height = 1080 } };
        /// <summary>
        /// The new size shows in Screen.width and Screen.height at once, while Unity applies a
        /// resolution change only when the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; fullScreen = fullscreen; }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Application
    {
        public static RuntimePlatform platform { get; internal set; } = RuntimePlatform.WindowsPlayer;
        public static bool isMobilePlatform { get { return platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer; } }
        /// <summary>
        /// This only sets UnityHost.QuitCalled and logs, and the process goes on, while a built
        /// Unity player shuts down.
        /// </summary>
        public static void Quit() { UnityHost.QuitCalled = true; Debug.Log("Application.Quit"); }
    }

    // Public fields only, as the engine's serializer; properties are left out.
    public static class JsonUtility
    {
        sealed class FieldsOnly : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type t)
            {
                // Private fields marked [SerializeField] are left out here, unlike Unity's
                // JsonUtility, which writes and reads them.
                return t.GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => !f.IsNotSerialized).Cast<MemberInfo>().ToList();
            }
        }
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new FieldsOnly() };
        public static string ToJson(object obj) { return ToJson(obj, false); }
        public static string ToJson(object obj, bool prettyPrint) { return obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings); }
        public static T FromJson<T>(string json) { return JsonConvert.DeserializeObject<T>(json, settings); }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        static void Add(string kind, Vector3 from, Vector3 to, float radius = 0, string icon = null)
        {
            lock (UnityHost.GizmoCalls) UnityHost.GizmoCalls.Add(new GizmoCall { Kind = kind, From = from, To = to, Radius = radius, Icon = icon, Color = color, Matrix = matrix });
        }
        public static void DrawLine(Vector3 from, Vector3 to) { Add("Line", from, to); }
        public static void DrawRay(Vector3 from, Vector3 direction) { Add("Ray", from, from + direction); }
        public static void DrawCube(Vector3 center, Vector3 size) { Add("Cube", center, size); }
        public static void DrawSphere(Vector3 center, float radius) { Add("Sphere", center, center, radius); }
        public static void DrawIcon(Vector3 center, string name) { Add("Icon", center, center, 0, name); }
    }

    public static class Resources
    {
        // Art that is missing from the folder comes back as a blank placeholder.
        public static T Load<T>(string path) where T : Object
        {
            string dir = Path.Combine(UnityHost.ResourcesFolder, Path.GetDirectoryName(path) ?? ""), file = Path.GetFileName(path);
            string found = Directory.Exists(dir) ? Directory.GetFiles(dir, file + ".*").FirstOrDefault(f => !f.EndsWith(".meta")) : null;
            // A path with no matching file still yields this 1x1 texture (or a sprite of it),
            // unlike Unity, whose Resources.Load gives null; a T that Texture2D cannot be cast to,
            // other than Sprite, gives null.
            var tex = new Texture2D(1, 1) { name = file };
            if (found != null) tex.LoadImage(File.ReadAllBytes(found));
            if (typeof(T) == typeof(Sprite)) return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)) as T;
            return tex as T;
        }
        /// <summary>
        /// This collects at once and returns an operation that is already done, while Unity unloads
        /// asynchronously.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { GC.Collect(); return new AsyncOperation { isDone = true, progress = 1f }; }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        internal byte[] data;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        // Reads the size of a PNG/JPEG/BMP/GIF; false (and no change) when the bytes are no image.
        public bool LoadImage(byte[] bytes)
        {
            try
            {
                using (var img = System.Drawing.Image.FromStream(new MemoryStream(bytes)))
                {
                    width = img.Width; height = img.Height; data = bytes;
                    return true;
                }
            }
            catch (Exception) { return false; }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Rect and pivot are ignored and the sprite keeps the whole texture, unlike Unity, which
        /// cuts out the rect and sets the pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite { texture = texture, name = texture.name }; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
        public Vector3[] vertices { get { return (Vector3[])m_Vertices.Clone(); } set { m_Vertices = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])m_Normals.Clone(); } set { m_Normals = (Vector3[])value.Clone(); } }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        public void SetVector(string name, Vector4 value) { vectors[name] = value; }
        public Vector4 GetVector(string name) { Vector4 v; vectors.TryGetValue(name, out v); return v; }
    }

    public sealed class Shader : Object
    {
        internal static readonly HashSet<string> keywords = new HashSet<string>();
        public static void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public static void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public static bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }
    }

    // A downloaded bundle: its bytes, held until unloaded.
    public sealed class AssetBundle : Object
    {
        internal byte[] bytes;
        public bool unloaded { get; private set; }
        /// <summary>
        /// The flag is ignored and loaded objects are never destroyed, while Unity destroys them
        /// when it is true.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { bytes = null; unloaded = true; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        public void SetBool(string name, bool value) { bools[name] = value; }
        public bool GetBool(string name) { bool b; bools.TryGetValue(name, out b); return b; }
    }

    public class AndroidJavaException : Exception { public AndroidJavaException(string message) : base(message) { } }
    public class MissingReferenceException : Exception { public MissingReferenceException(string message) : base(message) { } }

    // The Java bridge exists only on Android; elsewhere it throws, as it does in a PC player.
    public class AndroidJavaObject : IDisposable
    {
        internal AndroidJavaObject() { throw new AndroidJavaException("JNI: Unable to find the Java VM; AndroidJavaObject is only available on Android (platform is " + Application.platform + ")"); }
        public T Call<T>(string methodName, params object[] args) { throw new AndroidJavaException(methodName); }
        public void Call(string methodName, params object[] args) { throw new AndroidJavaException(methodName); }
        public T GetStatic<T>(string fieldName) { throw new AndroidJavaException(fieldName); }
        public void Dispose() { }
    }

    public class AndroidJavaClass : AndroidJavaObject { public AndroidJavaClass(string className) : base() { } }
}
