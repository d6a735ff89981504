/*
 * Picks a scene name from the host platform, downloads the matching scene asset bundle from
 * sceneServer, loads that scene, and later exits in a platform-specific way. Start chooses where
 * the name comes from: the Android activity, a native iOS call, or the command line. Each path
 * ends in LoadSceneFromServer, which builds the URL and starts the Download coroutine. While
 * sceneDownload is set, Update copies its progress onto one radial bar, and while the loading
 * spinner is visible it cycles the other bar. EntryPlayerCount on GameDataManager is set before
 * the download starts, and on iOS the loaded bundle is handed to GameDataManager.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Runtime.InteropServices;

using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
public class CMDReadScene : MonoBehaviour
{
	string sceneName;

	[SerializeField]
	private ProgressBar.ProgressRadialBehaviour progressRadialBehaviour;

	/// <summary>
	/// Native function linked into the iOS player; its result must have the form name.version,
	/// because loadSingleScene appends .ios before it is split.
	/// </summary>
	[DllImport("__Internal",EntryPoint="_iosLoadSceneName")]

	public static extern string _iosLoadSceneName();

	private WWW sceneDownload;
	[SerializeField]
	private ProgressBar.ProgressRadialBehaviour sceneLoadingRadialBehaviour;

	[SerializeField]
	private Text sceneLoadingText;

	public string sceneServer = "http://203.0.113.10/scenes/";

	private void Start ()
	{

		// Takes the last entry of Screen.resolutions for full screen; the guard skips this when
		// the list is empty.
		int lastIndex=Screen.resolutions.Length-1;

		if (lastIndex >= 0) {
			Screen.SetResolution (Screen.resolutions [lastIndex].width, Screen.resolutions [lastIndex].height, true);
		}

		progressRadialBehaviour.Value=0;
		Screen.fullScreen=true;

		Debug.Log("Platform "+Application.platform);
		if (Application.platform == RuntimePlatform.Android) {
			GameDataManager.Instance.EntryPlayerCount = 1;
			loadFromAndroid ();
		} else if (Application.platform == RuntimePlatform.IPhonePlayer) {
			GameDataManager.Instance.EntryPlayerCount = 1;
			string scenename = _iosLoadSceneName ();
		    Debug.Log ("load scene name:"+scenename);
			loadSingleScene (scenename);
		} else {
			LoadFromPC ();
		}
		sceneLoadingRadialBehaviour.Value=0;
	}

	void OnDestroy(){
		sceneLoadingText = null;
		sceneLoadingRadialBehaviour= null;
		progressRadialBehaviour = null;
		sceneName = null;
		Resources.UnloadUnusedAssets ();
	}

	void Update(){
		if (sceneDownload != null) {
			// WWW progress runs from 0 to 1, so it is scaled to the bar's 0–100 range.
			progressRadialBehaviour.Value = sceneDownload.progress * 100;
		}

		// While the spinner is visible it advances by 1 each frame and wraps from 100 back to 0.
		if (sceneLoadingRadialBehaviour.gameObject.activeSelf) {
			if (sceneLoadingRadialBehaviour.Value == 100) {
				sceneLoadingRadialBehaviour.Value = 0;
			} else {
				sceneLoadingRadialBehaviour.IncrementValue (1);
			}
		}
	}

	/*
	 * GameManager：场景名
	 * GameManager count:玩家数量
	 * */
	public void LoadFromPC ()
	{   
		string[] arguments=Environment.GetCommandLineArgs();
		try {
			string scene=string.Empty;
			// With arguments ["game.exe", "forest.3", "4"] the length is 3, so the scene is
			// "forest.3" and the player count is 4. With ["game.exe", "forest.3"] the scene is the
			// last argument and the count is 1. Parse or split failures below are caught and only
			// logged.
			if (arguments.Length>2) {
				scene=arguments[arguments.Length-2];
			} else {
				scene = arguments [arguments.Length - 1];
			}
			Debug.Log ("scene: " + scene);
			if (arguments.Length>2) {
				Debug.Log ("Count" + arguments [arguments.Length - 1]);
				GameDataManager.Instance.EntryPlayerCount = int.Parse (arguments [arguments.Length - 1]);
			} else {
				GameDataManager.Instance.EntryPlayerCount = 1;
			}
			LoadSceneFromServer (scene+".pc");

		} catch (Exception e) {
			Debug.Log (e.Message);
		}
	}

	public void LoadSceneFromServer (string filename)
	{
		// For "forest.3.pc", sceneName becomes "forest-v2", version becomes 3, and the URL ends in
		// "forest-v2.pc.unity3d". Fewer than three dot-separated parts or a non-numeric version
		// throws; only the PC path catches that.
		string[] names=filename.Split (new char[]{ '.' });
		sceneName = names [0] + "-v2";
		int version = int.Parse (names [1]);
		string platform = names [2];
		StartCoroutine (Download (sceneServer + sceneName + "." + platform + ".unity3d", version));
	}

	public void loadSingleScene(string index){
		progressRadialBehaviour.Value=0;

		// Hides the spinner and text until Download finishes, which switches them back on.
		sceneLoadingRadialBehaviour.gameObject.SetActive (false);
		sceneLoadingText.gameObject.SetActive (false);
		LoadSceneFromServer (index+".ios");
	}

	//场景编号
	public void loadScene(string index){
		
		SceneManager.LoadSceneAsync (Convert.ToInt32(index));
	}

	private void loadFromAndroid(){
		AndroidJavaClass cls_UnityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");  
		AndroidJavaObject obj_Activity = cls_UnityPlayer.GetStatic<AndroidJavaObject>("currentActivity");             
		string scenename = obj_Activity.Call<string>("matchSceneName");
		Debug.Log ("scenename: " + scenename);
		LoadSceneFromServer (scenename);

	}

	IEnumerator Download (string url, int version)
	{      
		Debug.Log ("url: " + url);
		// The cache is keyed by URL and version, so the same version is served from cache and a
		// higher one downloads again.
		sceneDownload = WWW.LoadFromCacheOrDownload (url, version);
		yield return sceneDownload;


		// Even when the download fails, the scene is still requested by the same name.
		if (sceneDownload.error != null) {
			Debug.Log ("下载失败");
			SceneManager.LoadSceneAsync (sceneName);
		} else {
			AssetBundle bundle = sceneDownload.assetBundle;

			if (Application.platform == RuntimePlatform.IPhonePlayer) {
				//ios keep scene in memory
				GameDataManager.Instance.bundle=bundle;
			} 

			SceneManager.LoadSceneAsync (sceneName);
			sceneLoadingRadialBehaviour.gameObject.SetActive (true);
			sceneLoadingText.gameObject.SetActive (true);
			bundle = null;
		}

		// Disposing and nulling sceneDownload stops Update from driving the progress bar.
		sceneDownload.Dispose ();
		sceneDownload = null;

	}

	public void ExitGame(){
		if (Application.platform == RuntimePlatform.IPhonePlayer) {
			StartCoroutine (ExitiOSScene ());
		} else if (Application.platform == RuntimePlatform.Android) {
			androidExit ();
		} else {
			Application.Quit ();	
		}
	}

	/// <summary>
	/// iOS exits by loading build index 0 instead of quitting the application.
	/// </summary>
	IEnumerator ExitiOSScene(){
		AsyncOperation op=SceneManager.LoadSceneAsync (0);
		yield return op;

		Debug.Log ("call iosExit");
	}

	private void androidExit(){
		AndroidJavaClass cls_UnityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");  
		AndroidJavaObject obj_Activity = cls_UnityPlayer.GetStatic<AndroidJavaObject>("currentActivity");             
		obj_Activity.Call("gameExit");
	} 
}
