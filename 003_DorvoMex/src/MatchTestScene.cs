/*
 * Sets up a test match scene. Start fixes the match ID to 1, takes the BikeCamera from mainCamera
 * and collects the spawn point transforms. createPlayers then spawns ten bikers with player
 * control turned off and points the camera at the last one. createPlayers needs Start to have run
 * first, because Start creates playerList.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using EvdeDor.Entites;
using RacingGameKit;
using UnityEngine.UI;

public class MatchTestScene : MonoBehaviour
{
	public Transform mainCamera;
	[HideInInspector]
	public BikeCamera mainCameraScript;
	WayPointManager wayPointManagerScript;
	[HideInInspector]
	private List<Transform> m_WPItems;
	[HideInInspector]
	public List<Transform> m_SPItems;
	[SerializeField]
	private GameObject bikerPrefab;
	List<Transform> playerList;
	ArrayList spawnList = new ArrayList (); //地图上放置的人
	/// <summary>
	/// Applied to all three axes of each spawned biker, so 1 keeps the prefab's own size.
	/// </summary>
	public float playerScale = 1;
	// Use this for initialization
	void Start ()
	{
		GameDataManager.getInstance ().MatchID = 1;
		mainCameraScript = mainCamera.GetComponent<BikeCamera> ();
		playerList = new List<Transform> ();
		GetSpawnpoints ();
		
	}
	private void GetSpawnpoints ()
	{
		// The scene must contain an object named "SpawnPoints" that carries a SpawnPointManager.
		var spawnPointManager = GameObject.Find ("SpawnPoints").GetComponent<SpawnPointManager> ();
		m_SPItems = new List<Transform> ();
		foreach (SpawnPointItem point in spawnPointManager.GetWaypointItems()) {
			m_SPItems.Add (point.transform);
		}
		
	}
	public void createPlayers ()
	{
		int count = 10;
		for (int i = 0; i < count; i++) {
			GameObject player = Instantiate (bikerPrefab);
			
			
			Transform bikerTransform = player.GetComponent <Transform> ();
			bikerTransform.localScale = new Vector3 (playerScale, playerScale, playerScale);
			BikeControl bikeControlScript = bikerTransform.GetComponent<BikeControl> ();
			bikeControlScript.activeControl = false;

			playerList.Add (bikerTransform);
			// Only the tenth biker (i == 9) becomes the camera target and gets the player camera
			// set up.
			if (i == (count - 1)) {
				mainCameraScript.target = bikerTransform;
				mainCameraScript.setPlayerCamera();
				
			}
		}
	}
}
