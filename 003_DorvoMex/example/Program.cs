using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DorvoMex.Example
{
    // Does Unity's part for 003's scripts: registers a builder for each scene they load, builds the
    // first scene and runs the loop. The example's own command line is the player's command line.
    // DORVOMEX_SCENE picks the first scene (default 0), DORVOMEX_WEB the web stand-in
    // (default http://127.0.0.1:8090/), DORVOMEX_SECONDS how long the loop may run (default 60).
    public static class Program
    {
        public static int Main(string[] args)
        {
            UnityHost.ResetWorld();
            Scenes.Register();
            SceneManager.LoadScene(Convert.ToInt32(Environment.GetEnvironmentVariable("DORVOMEX_SCENE") ?? "0"));
            float seconds = Convert.ToSingle(Environment.GetEnvironmentVariable("DORVOMEX_SECONDS") ?? "60");
            bool quit = UnityHost.RunUntil(() => UnityHost.QuitCalled, seconds);
            Console.WriteLine((quit ? "Application.Quit" : "stopped after " + seconds + " s") + " in scene " + SceneManager.GetActiveScene().name
                + ", players " + GameDataManager.Instance.EntryPlayerCount);
            return 0;
        }
    }
}
