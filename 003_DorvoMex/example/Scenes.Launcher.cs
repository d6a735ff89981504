/*
 * Maps scene indices 0, 3 and 4 to names and builder methods. Loading one of those scenes runs its
 * builder, which creates the objects and adds the script that drives that scene.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace DorvoMex.Example
{
    // The launcher (0), exit (3) and iOS idle (4) scenes.
    public static partial class Scenes
    {
        static partial void RegisterLauncher()
        {
            // Each call pairs an index with a name and a builder, so loading index 0 runs
            // Launcher.
            UnityHost.RegisterScene(0, "launcher", Launcher);
            UnityHost.RegisterScene(3, "exit", Exit);
            UnityHost.RegisterScene(4, "idle", IdleiOS);
        }

        public static void Launcher()
        {
            var canvas = Add<RectTransform>("Canvas");
            var launcher = canvas.gameObject.AddComponent<CMDReadScene>();
            launcher.sceneServer = Web + "scenes/";
            // SetField takes the field name as a string, so it must match CMDReadScene's field
            // exactly; the compiler does not check it.
            UnityHost.SetField(launcher, "progressRadialBehaviour", Add<ProgressBar.ProgressRadialBehaviour>("DownloadProgress", canvas));
            var sceneLoading = Add<ProgressBar.ProgressRadialBehaviour>("SceneLoading", canvas);
            // The scene-loading ring and its text are created inactive, so neither shows until
            // something activates it.
            sceneLoading.gameObject.SetActive(false);
            UnityHost.SetField(launcher, "sceneLoadingRadialBehaviour", sceneLoading);
            var sceneLoadingText = Add<Text>("SceneLoadingText", canvas);
            sceneLoadingText.text = "Loading";
            sceneLoadingText.gameObject.SetActive(false);
            UnityHost.SetField(launcher, "sceneLoadingText", sceneLoadingText);
        }

        public static void Exit()
        {
            Add<RectTransform>("ExitScene").gameObject.AddComponent<MobileExitScene>();
        }

        public static void IdleiOS()
        {
            Add<RectTransform>("IdleScene").gameObject.AddComponent<IdleSceneForiOS>();
        }
    }
}
