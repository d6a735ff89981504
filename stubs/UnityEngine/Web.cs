// Stands in for the Unity engine's yield instructions (WaitForSeconds, Coroutine, AsyncOperation), WWW over real
// HTTP on a background thread, and SceneManager loading the scenes the host registered (UnityHost.RegisterScene).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal double until;
        internal int frame;
        internal bool done;
    }

    /// <summary>
    /// This stub keeps only isDone and progress, while Unity's AsyncOperation also has
    /// allowSceneActivation, priority and a completed event.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public float progress { get; internal set; }
    }

    public class WWW : IDisposable
    {
        /// <summary>
        /// Kept in memory for the life of the process only, unlike Unity, whose cache for
        /// LoadFromCacheOrDownload keeps downloaded bundles on disk between runs.
        /// </summary>
        internal static readonly Dictionary<string, byte[]> cache = new Dictionary<string, byte[]>();
        volatile bool done, disposed;
        byte[] data;
        string err;
        long received, total = -1;
        readonly string cacheKey;

        public WWW(string url) : this(url, null) { }
        WWW(string url, string cacheKey)
        {
            this.url = url;
            this.cacheKey = cacheKey;
            byte[] cached;
            lock (cache) cache.TryGetValue(cacheKey ?? "", out cached);
            if (cached != null) { data = cached; done = true; return; }
            new Thread(Fetch) { IsBackground = true }.Start();
        }
        // A bundle kept per url and version: a second request for the same version is served from the cache.
        public static WWW LoadFromCacheOrDownload(string url, int version) { return new WWW(url, url + "#" + version); }

        void Fetch()
        {
            try
            {
                var request = WebRequest.Create(url);
                using (var response = request.GetResponse())
                using (var stream = response.GetResponseStream())
                {
                    total = response.ContentLength;
                    var ms = new MemoryStream();
                    var buffer = new byte[16384];
                    int n;
                    while (!disposed && (n = stream.Read(buffer, 0, buffer.Length)) > 0) { ms.Write(buffer, 0, n); received += n; }
                    data = ms.ToArray();
                }
                if (cacheKey != null) lock (cache) cache[cacheKey] = data;
            }
            catch (WebException e)
            {
                var r = e.Response as HttpWebResponse;
                err = r != null ? (int)r.StatusCode + " " + r.StatusDescription : e.Message;
            }
            catch (Exception e) { err = e.Message; }
            done = true;
        }

        public string url { get; private set; }
        public bool isDone { get { return done; } }
        public float progress { get { return done ? 1f : total > 0 ? (float)received / total : 0f; } }
        public string error { get { return err; } }
        public string text { get { return data == null ? "" : Encoding.UTF8.GetString(data).TrimStart('\uFEFF'); } }
        // Bytes that are no image give the engine's small 8x8 stand-in texture.
        public Texture2D texture
        {
            get
            {
                var t = new Texture2D(8, 8) { name = url };
                if (data != null) t.LoadImage(data);
                return t;
            }
        }
        public AssetBundle assetBundle { get { return data == null || err != null ? null : new AssetBundle { name = Path.GetFileName(new Uri(url).AbsolutePath), bytes = data }; } }
        public void Dispose() { disposed = true; }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// This stub carries only name and buildIndex, while Unity's Scene also has path, isLoaded and
    /// rootCount.
    /// </summary>
    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
    }

    // Loads happen at the start of the next frame: the current scene's objects are destroyed and the builder runs.
    public static class SceneManager
    {
        public static void LoadScene(int sceneBuildIndex) { UnityHost.RequestLoad(sceneBuildIndex, null); }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) { return UnityHost.RequestLoad(sceneBuildIndex, null); }
        public static AsyncOperation LoadSceneAsync(string sceneName) { return UnityHost.RequestLoad(-1, sceneName); }
        public static Scene GetActiveScene() { return new Scene { buildIndex = UnityHost.activeScene.Item1, name = UnityHost.activeScene.Item2 }; }
    }
}
