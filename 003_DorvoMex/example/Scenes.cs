using System;
using System.IO;
using UnityEngine;

namespace DorvoMex.Example
{
    // The scenes of the game, by build index and name; each builder makes, in code, the objects
    // the scene holds. 0 launcher, 1 race and 2 lobby (each also under its served bundle's scene name),
    // 3 exit, 4 iOS idle.
    public static partial class Scenes
    {
        public static string Web = Environment.GetEnvironmentVariable("DORVOMEX_WEB") ?? "http://127.0.0.1:8090/";
        public static string Folder = AppDomain.CurrentDomain.BaseDirectory;

        public static void Register()
        {
            RegisterLauncher();
            RegisterLobby();
            RegisterRace();
            RegisterOthers();
        }

        static partial void RegisterLauncher();
        static partial void RegisterLobby();
        static partial void RegisterRace();
        static partial void RegisterOthers();

        /// <summary>A new object with the component, under the parent when one is given.</summary>
        public static T Add<T>(string name, Transform parent = null) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            return typeof(T) == typeof(Transform) || typeof(T) == typeof(RectTransform) ? (T)(Component)go.transform : go.AddComponent<T>();
        }
    }
}
