using System.IO;
using UnityEngine;

namespace DorvoMex.Example
{
    // The race scene (1), named as the served bundle that holds it, so the launcher loads it by that name.
    public static partial class Scenes
    {
        static partial void RegisterRace()
        {
            string bundle = Directory.GetFiles(Path.Combine(Folder, "www", "scenes"), "*.pc.unity3d")[0];
            UnityHost.RegisterScene(1, Path.GetFileName(bundle).Split('.')[0], Race);
        }

        public static void Race()
        {
            new GameObject("GameManager");
        }
    }
}
