/*
 * On start, calls the native _showAppUI hook through the statically linked "__Internal" library.
 * It then unloads the GameDataManager asset bundle together with its loaded objects, frees unused
 * assets and forces a garbage collection. LoadScene starts loading build index 1 asynchronously.
 */
using System.Runtime.InteropServices;
using UnityEngine.SceneManagement;
using UnityEngine;
using System;

public class IdleSceneForiOS : MonoBehaviour {
    [DllImport("__Internal", EntryPoint = "_showAppUI")]
    private static extern void _showAppUI();

    void Start() {
        _showAppUI();

        if (GameDataManager.Instance.bundle != null) {
            GameDataManager.Instance.bundle.Unload(true);
            GameDataManager.Instance.bundle = null;
        }

        Resources.UnloadUnusedAssets();
        System.GC.Collect();
    }

    public void LoadScene() {
        SceneManager.LoadSceneAsync(1);
    }
}
