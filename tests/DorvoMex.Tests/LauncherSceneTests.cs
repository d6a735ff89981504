using System;
using System.Diagnostics;
using System.IO;
using DorvoMex.Example;
using Servers;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The launcher, exit and iOS idle scenes, as the example starts them.
public class LauncherSceneTests : IDisposable
{
    /// <summary>
    /// Serves the www folder beside the example, both to the scenes run in-process and to the child
    /// processes, which get its URL through DORVOMEX_WEB.
    /// </summary>
    readonly WebServer web = new WebServer(Path.Combine(Scenes.Folder, "www"), 18090);

    public LauncherSceneTests()
    {
        UnityHost.ResetWorld();
        Scenes.Web = web.Url;
        Scenes.Register();
    }

    public void Dispose() { web.Dispose(); }

    // Runs the example as a player would be started, with its command line.
    string Example(string scene, string send, params string[] args)
    {
        // Arguments are joined with single spaces and not quoted, so each one must be free of
        // spaces.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Scenes.Folder, "DorvoMex.Example.exe") + "\" " + string.Join(" ", args))
        { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
        // Setting a UTF-8 locale and reading stdout as UTF-8 keeps the non-ASCII messages intact
        // when they are compared.
        start.EnvironmentVariables["LANG"] = "C.UTF-8";
        start.EnvironmentVariables["DORVOMEX_WEB"] = web.Url;
        start.EnvironmentVariables["DORVOMEX_SCENE"] = scene;
        start.EnvironmentVariables["DORVOMEX_SECONDS"] = "2";
        if (send != null) start.EnvironmentVariables["DORVOMEX_SEND"] = send;
        using (Process p = Process.Start(start))
        {
            // All output is read before WaitForExit, so the child cannot block on a full stdout
            // pipe while the parent waits.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }

    [Fact]
    public void LauncherDownloadsTheNamedSceneAndLoadsIt()
    {
        // The argument names a scene and the extra argument a player count; the test pins both the
        // bundle URL that is fetched and the scene and count that are reported.
        string output = Example("0", null, "track.3", "2");
        Assert.Contains("url: " + web.Url + "scenes/track-v2.pc.unity3d", output);
        Assert.Contains("in scene track-v2, players 2", output);
        Assert.Contains("in scene lobby-v2, players 1", Example("0", null, "lobby.3", "1"));

        // A name with no dot loads nothing, and the example stays in the launcher.
        Assert.Contains("in scene launcher, players 1", Example("0", null, "track"));
        // A bundle the web server lacks makes the example print the failure message together with
        // the scene name.
        output = Example("0", null, "lost.1");
        Assert.Contains("下载失败", output);
        Assert.Contains("lost-v2", output);
    }

    [Fact]
    public void LauncherProgressFollowsTheDownloadAndExitQuitsOnPc()
    {
        SceneManager.LoadScene(0);
        UnityHost.Step(0.02f);
        CMDReadScene launcher = GameObject.Find("Canvas").GetComponent<CMDReadScene>();
        // The progress behaviour is a non-public field, reached by name through reflection.
        var progress = UnityHost.GetField<ProgressBar.ProgressRadialBehaviour>(launcher, "progressRadialBehaviour");
        launcher.LoadSceneFromServer("track.3.pc");
        Assert.True(UnityHost.RunUntil(() => SceneManager.GetActiveScene().name == "track-v2"));
        // When the load completes, the progress bar stands at its full value of 100.
        Assert.Equal(100f, progress.Value);

        SceneManager.LoadScene(0);
        UnityHost.Step(0.02f);
        GameObject.Find("Canvas").GetComponent<CMDReadScene>().ExitGame();
        Assert.True(UnityHost.QuitCalled);
    }

    [Fact]
    public void ExitSceneLoadsTheSceneOfTheLastArgument()
    {
        // The last argument picks the build index to load, and with no argument the exit scene
        // loads the lobby.
        Assert.Contains("in scene idle", Example("3", "ExitScene.loadNext", "4"));
        Assert.Contains("in scene lobby", Example("3", "ExitScene.loadNext"));

        SceneManager.LoadScene(3);
        UnityHost.Run(1f);
        // In-process, the exit scene's native call cannot be resolved, and the exception ends up
        // in UnityHost.Errors instead of stopping the run.
        Assert.Contains(UnityHost.Errors, e => e is EntryPointNotFoundException || e is DllNotFoundException);
        GameObject.Find("ExitScene").GetComponent<MobileExitScene>().loadSingleScene("0");
        UnityHost.Step(0.02f);
        Assert.Equal(0, SceneManager.GetActiveScene().buildIndex);
    }

    [Fact]
    public void IdleSceneKeepsTheBundleWhereTheNativeCallFailsAndLoadsSceneOne()
    {
        // This bundle is placed on the shared GameDataManager singleton so the test can check that
        // the idle scene leaves it in place and does not unload it.
        AssetBundle bundle = new AssetBundle();
        GameDataManager.Instance.bundle = bundle;
        SceneManager.LoadScene(4);
        UnityHost.Step(0.02f);
        Assert.Same(bundle, GameDataManager.Instance.bundle);
        Assert.False(bundle.unloaded);
        GameObject.Find("IdleScene").GetComponent<IdleSceneForiOS>().LoadScene();
        UnityHost.Step(0.02f);
        Assert.Equal(1, SceneManager.GetActiveScene().buildIndex);
        // Cleared because GameDataManager.Instance outlives the test and the next test would
        // otherwise see this bundle.
        GameDataManager.Instance.bundle = null;
    }
}
