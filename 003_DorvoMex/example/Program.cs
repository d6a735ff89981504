using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DorvoMex.Example
{
    // Does Unity's part for 003's scripts: registers a builder for each scene they load, builds the
    // first scene and runs the loop. The example's own command line is the player's command line.
    // DORVOMEX_SCENE picks the first scene (default 0), DORVOMEX_WEB the web stand-in
    // (default http://127.0.0.1:8090/), DORVOMEX_SECONDS how long the loop may run (default 60).
    // DORVOMEX_SEND="[seconds@]Object.method[:text]" calls a script's method once the scene has run
    // that long (a frame by default), as the native app around the player does with UnitySendMessage.
    public static class Program
    {
        public static int Main(string[] args)
        {
            UnityHost.ResetWorld();
            Scenes.Register();
            SceneManager.LoadScene(Convert.ToInt32(Environment.GetEnvironmentVariable("DORVOMEX_SCENE") ?? "0"));
            float seconds = Convert.ToSingle(Environment.GetEnvironmentVariable("DORVOMEX_SECONDS") ?? "60");
            string send = Environment.GetEnvironmentVariable("DORVOMEX_SEND");
            if (send != null)
            {
                string[] at = send.Split('@');
                UnityHost.RunUntil(() => false, at.Length > 1 ? Convert.ToSingle(at[0]) : 0f);
                UnityHost.Step(0.02f);
                string[] call = at[at.Length - 1].Split(new[] { '.' }, 2);
                SendMessage(call[0], call[1]);
            }
            bool quit = UnityHost.RunUntil(() => UnityHost.QuitCalled, seconds);
            Console.WriteLine((quit ? "Application.Quit" : "stopped after " + seconds + " s") + " in scene " + SceneManager.GetActiveScene().name
                + ", players " + GameDataManager.Instance.EntryPlayerCount);
            return 0;
        }

        public static void SendMessage(string objectName, string call)
        {
            string[] parts = call.Split(new[] { ':' }, 2);
            foreach (MonoBehaviour script in GameObject.Find(objectName).GetComponents<MonoBehaviour>())
            {
                var method = script.GetType().GetMethod(parts[0]);
                try
                {
                    if (method != null) method.Invoke(script, parts.Length > 1 ? new object[] { parts[1] } : new object[0]);
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    Debug.LogError(e.InnerException);
                }
            }
        }
    }
}
