/*
 * On start it goes full screen and calls the native exit half a second later. loadNext calls the
 * native entry on mobile; elsewhere it loads a scene chosen from the command line.
 */
using UnityEngine;
using System.Collections;
using System.Runtime.InteropServices;
using UnityEngine.SceneManagement;
using System;

public class MobileExitScene : MonoBehaviour
{
	/// <summary>
	/// "__Internal" binds to native functions linked into the app build itself rather than to a
	/// separate library.
	/// </summary>
	[DllImport ("__Internal")]
	private static extern void _iosExit ();

	[DllImport ("__Internal")]
	private static extern void _iosEntry2 ();

	void Start ()
	{
		Screen.fullScreen = true;
		StartCoroutine (mobileExit ());
	}

	public void loadNext ()
	{
		string[] arguments = Environment.GetCommandLineArgs ();
		// Default build index when no scene argument is given: with arguments {"game", "3"} the
		// index becomes 3, and with just {"game"} it stays 2.
		int index = 2;
		try {
			if (Application.isMobilePlatform) {
				_iosEntry2 ();
			} else {
				if (arguments.Length > 1) {
					// A non-numeric last argument throws here and is logged below, so no scene
					// loads.
					index = Int32.Parse (arguments [arguments.Length - 1]);
				}
				SceneManager.LoadSceneAsync (index);
			}
		} catch (Exception e) {
			Debug.Log (e.Message);
		}
	}

	private IEnumerator mobileExit ()
	{
		yield return new WaitForSeconds (0.5f);
		_iosExit ();
	}

	public void loadSingleScene (string index)
	{
		// The string must hold a number; Convert.ToInt32 throws on text such as "abc", and this
		// call does not catch it.
		SceneManager.LoadSceneAsync (Convert.ToInt32 (index));
	}

	
	
}
