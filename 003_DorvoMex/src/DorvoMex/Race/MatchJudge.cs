/*
 * Runs one race as a process-wide singleton. Init looks up the scene's rank lists, camera,
 * dashboard, spawn points and route length; riders then enter either locally (AddPlayers creates a
 * device view per rider, whose Inited event picks the offline or networked add path by match type)
 * or from network messages handled in NetworkPlayer_NetworkPlayerEvent. Each added racer gets a
 * bike built from Prefabs, a spawn transform, a progress beacon and a nearby-list row, and is kept
 * in RacerList and RacingPlayerList, while observers go to ObPlayerList. Update is meant to be
 * called each frame: once StartMatchCounter sets the state to Started it advances race time,
 * refreshes the nearby list once a second and checks whether every racer is done. Listeners learn
 * of each step through MatchJudeEvent, and Init must run before any add method because those index
 * the spawn list and lists that Init creates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using EvdeDor.Entites;
using RacingGameKit;
using DorvoMex.Device;
using DorvoMex.Player;
using UnityEngine;
using UnityEngine.UI;
using NetworkPlayer = DorvoMex.Player.NetworkPlayer;

namespace DorvoMex.Race {
	public class MatchJudge {
		/// <summary>
		/// Head-up dashboard that Update feeds with the main player's data on every call.
		/// </summary>
		private HeadDashboard dashboard;
		/// <summary>
		/// Spawn transforms filled by GetSpawnPoints and always indexed modulo their count, so
		/// spawnIndex 7 with 5 points uses point 2; an empty list makes that modulo throw
		/// DivideByZeroException.
		/// </summary>
		private List<Transform> m_SPItems;
		private BikeCamera mainCameraScript;
		private TopRankControl2 topRankCtrl;
		private RankUserControl nearbyCtrl;

		/// <summary>
		/// Created eagerly when the type is first used, so Instance and getInstance never return
		/// null and always return the same object.
		/// </summary>
		private static volatile MatchJudge _instance = new MatchJudge ();
		private static readonly object lockHelper = new object ();
		/// <summary>
		/// Seconds gathered since the last nearby-list refresh; Update resets it to zero each time
		/// it reaches one.
		/// </summary>
		private float oneSecond;
		/// <summary>
		/// Length of one route loop taken from the waypoint manager in Init; DeviceViewInited
		/// multiplies it by the loop count to get the rank bar total.
		/// </summary>
		private float oneLoopMiles;

		private MatchJudge ()
		{
		}

		public static MatchJudge Instance {
			get {
				return _instance;
			}
		}

		public event System.EventHandler<MatchJudeEventArgs> MatchJudeEvent;

		/// <summary>
		/// Overall race state: Waiting makes UpdateNearby return early, Started makes Update
		/// advance RaceTime, and Finished stops CheckMatchFinished from raising its event again.
		/// </summary>
		public EMatchState MatchState {
			get;
			set;
		}

		public float RaceTime {
			get;
			set;
		}

		/// <summary>
		/// Init sets this to 1, and UpdateRankList copies it to the top rank control, replacing the
		/// total that DeviceViewInited set there.
		/// </summary>
		public float TotalDistance{ get; set; }

		/// <summary>
		/// Every rider that got a device view, plus every network-spawned rider; used for duplicate
		/// checks, for starting riders after the countdown and for teardown on restart.
		/// </summary>
		public List<GamePlayer> PlayerList { get; set; }

		public List<GamePlayer> ObPlayerList{ get; set; }

		/// <summary>
		/// Riders with a bike in the scene; UpdateNearby re-sorts it by distance, so its order
		/// changes during the race.
		/// </summary>
		public List<GamePlayer> RacerList { get; set; }

		/// <summary>
		/// Camera target, changed only through ChangeMainPlayerCamera, which also keeps IsTop and
		/// the beacon look in step.
		/// </summary>
		public GamePlayer MainPlayer { get; private set; }

		public List<GameObject> Prefabs {
			get;
			set;
		}

		public int Countdown { get; private set; }

		public GameObject PlayerBeaconPrefab{ get; set; }

		public GameObject NearbyPlayerItemPrefab{ get; set; }

		public GameObject ObPlayerPrefab{ get; set; }

		public GameObject DeviceViewPrefab{ get; set; }

		public List<FinalRankUser> PlayerRankList { get; set; }

		public GameObject RankItemPrefab{ get; set; }

		/// <summary>
		/// Must be set before Init, since Init uses it to choose the loop length source, and
		/// CheckPlayerFinished uses it to decide whether a loop end finishes an unlisted match
		/// type.
		/// </summary>
		public bool IsCircular { get; set; }

		/// <summary>
		/// The first player made by AddPlayers while no host exists; RestartGameProcess clears it.
		/// </summary>
		public GamePlayer HostPlayer { get; set; }

		public int EntryPlayerCount { get; set; }

		public List<GamePlayer> FinishedPlayerList{ get; set; }

		public List<GamePlayer> RacingPlayerList{ get; set; }

		public List<Vector2> ProgressPoints{ get; set; }

		/// <summary>
		/// Set true by Init and whenever the main player finishes, set false when the camera is
		/// switched by hand.
		/// </summary>
		public bool AutoFollow{ get; set; }

		public static MatchJudge getInstance ()
		{
			return _instance;
		}

		~MatchJudge ()
		{
			if (HostPlayer != null) {
			}

		}

		/// <summary>
		/// Each lookup runs in order inside one try block, so a missing scene object throws there,
		/// is logged, and leaves every later field unset.
		/// </summary>
		public void Init ()
		{
			try {

				PlayerList = new List<GamePlayer> ();
				ObPlayerList = new List<GamePlayer> ();
				RacerList = new List<GamePlayer> ();
				FinishedPlayerList = new List<GamePlayer> ();
				RacingPlayerList = new List<GamePlayer> ();

				TotalDistance = 1f;

				// The rank control sits several levels under the TopRank object and is reached by
				// child names, so renaming any level in the scene breaks this lookup.
				topRankCtrl = GameObject.Find ("TopRank").transform.Find ("Scroll View").transform.Find ("Viewport").Find ("Content").gameObject.GetComponent<TopRankControl2> ();

				nearbyCtrl = GameObject.Find ("PlayerList").transform.Find ("Scroll View").Find ("Viewport").Find ("Content").GetComponent<RankUserControl> ();
				// Starts the nearby list at a fixed height; addNearbyItem resizes it as rows are
				// added.
				nearbyCtrl.GetComponent<RectTransform> ().SetSizeWithCurrentAnchors (RectTransform.Axis.Vertical, 420);

				topRankCtrl.PrepareRankItems (20);

				mainCameraScript = GameObject.Find ("Main Camera").GetComponent<BikeCamera> ();

				dashboard = GameObject.Find ("HeadDashboard").GetComponent<HeadDashboard> ();

				RaceTime = 0;

				// Spawn points must be loaded before any add method runs, since all of them index
				// m_SPItems.
				GetSpawnPoints ();

				WayPointManager wayPointManager = GameObject.Find ("_WayPointManager").GetComponent<WayPointManager> ();

				if (IsCircular) {
					oneLoopMiles = wayPointManager.TotalMiles ();
				} else {
					oneLoopMiles = wayPointManager.TotalMiles2 ();
				}
				AutoFollow = true;
			} catch (Exception exc) {
				Debug.Log (exc.StackTrace);
				Debug.Log (exc);
			}
		}

		/// <summary>
		/// Empties and drops every list and scene reference; Update and the add methods dereference
		/// these lists, so Init must run again before either is used.
		/// </summary>
		public void Clean ()
		{
			PlayerList.Clear ();
			PlayerList = null;
			ObPlayerList.Clear ();
			ObPlayerList = null;
			RacerList.Clear ();
			RacerList = null;

			dashboard = null;
			m_SPItems.Clear ();
			m_SPItems = null;
			mainCameraScript = null;
			MainPlayer = null;
			// Prefabs is emptied rather than set to null, so a list shared with the caller is
			// emptied too.
			Prefabs.Clear ();
			PlayerBeaconPrefab = null;
			NearbyPlayerItemPrefab = null;
			ObPlayerPrefab = null;
			DeviceViewPrefab = null;

			if (topRankCtrl != null) {
				topRankCtrl.removeAllObj ();
				topRankCtrl = null;
			}

			if (nearbyCtrl != null) {
				nearbyCtrl.Clear ();
				nearbyCtrl = null;
			}

			if (PlayerRankList != null) {
				PlayerRankList.Clear ();
				PlayerRankList = null;
			}
			RankItemPrefab = null;
			HostPlayer = null;

			FinishedPlayerList.Clear ();
			FinishedPlayerList = null;
			RacingPlayerList.Clear ();
			RacingPlayerList = null;

			ProgressPoints.Clear ();
			ProgressPoints = null;
		}

		/// <summary>
		/// Handlers run at once on the caller's thread; with no subscribers the delegate is null
		/// and nothing happens.
		/// </summary>
		protected void OnRaiseEvent (MatchJudeEventArgs args)
		{
			if (MatchJudeEvent != null) {
				MatchJudeEvent (this, args);
			}
		}

		/// <summary>
		/// Uses Time.deltaTime, so it is meant to run once per frame. Example: frames of 0.4 s give
		/// 0.4, 0.8 and 1.2, which triggers one refresh and resets to 0, dropping the extra 0.2.
		/// </summary>
		public void Update ()
		{
			if (MatchState == EMatchState.Started) {
				RaceTime += Time.deltaTime;
				oneSecond += Time.deltaTime;
				if (oneSecond >= 1f) {
					UpdateNearby ();
					oneSecond = 0f;
				}
			}

			// The dashboard is refreshed in any state, with the slope passed multiplied by 100.
			if (MainPlayer != null && MainPlayer.user != null) {
				dashboard.Update (MainPlayer, MainPlayer.Slop * 100f, RaceTime,MainPlayer.Altitdue);
			}

			CheckMatchFinished ();
		}

		public void InitMatchType ()
		{
			OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.HostPlayerInited));
		}

		/// <summary>
		/// Builds count blank riders, each with zeroed stats and fresh record lists, makes the
		/// first one host if none exists, and gives each a device. Bikes are not created here; they
		/// come later from DeviceViewInited once each device view reports Inited. With count 0 only
		/// the AppendPlayers event is raised.
		/// </summary>
		public void AddPlayers (int count)
		{
			for (int i = 0; i < count; i++) {
				GamePlayer player = new GamePlayer ();
				player.speed = 0;
				player.steer = 0;
				player.cadence = 0;
				player.position = Vector3.zero;
				player.rotation = Quaternion.identity;
				player.currentWaypointIndex = 0;
				player.speedRecords = new System.Collections.ArrayList ();
				player.cadRecords = new System.Collections.ArrayList ();
				player.powerRecords = new System.Collections.ArrayList ();
				player.heartRatingRecords = new System.Collections.ArrayList ();
				player.maxCad = player.maxPower = player.maxHeart = 0;
				player.maxSpeed = 0f;
				player.cadCount = player.powerCount = player.heartCount = 0;
				// The index restarts at 0 on each call, so two calls with 2 riders each give
				// indices 0, 1, 0, 1 and share spawn points.
				player.spawnIndex = i;

				player.RankList = new List<FinalRankUser> ();

				if (HostPlayer == null) {
					InitHostPlayer (player);
				}

				SportDevice device = DeviceManager.CreateDevice ();
				player.device = device;
				AddDeviceView (player);
			}

			OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.AppendPlayers));
		}

		/// <summary>
		/// Observers and the rider already followed are ignored. Otherwise the old main rider's
		/// beacon returns to the small 7 by 9 marker, the new one gets the 18 by 18 marker, the
		/// camera retargets and ChangeMainPlayer is raised. A manual switch turns AutoFollow off.
		/// </summary>
		public void ChangeMainPlayerCamera (GamePlayer player, bool manul = false)
		{
			if (player.RoleType == RoleType.Observer) {
				return;
			}

			if (MainPlayer == player) {
				return;
			}
          
			if(manul){
				AutoFollow = false;
			}

			player.IsTop = true;
			if (MainPlayer != null) {
				MainPlayer.IsTop = false;
				if (MainPlayer.beacon != null) {
					MainPlayer.beacon.GetComponent<UnityEngine.UI.Image> ().sprite = Resources.Load<Sprite> ("image_WB");
					RectTransform rt = MainPlayer.beacon.GetComponent<RectTransform> ();
					rt.sizeDelta = new Vector2 (7, 9);
				}

			}
			// Reads player.user, so the rider must have a user by the time it becomes main.
			Debug.Log ("主视角玩家： " + player.user.nickname);
			MainPlayer = player;
			if (MainPlayer.beacon != null) {
				player.beacon.GetComponent<UnityEngine.UI.Image> ().sprite = Resources.Load<Sprite> ("image_zuobiao");
				RectTransform rt = MainPlayer.beacon.GetComponent<RectTransform> ();
				rt.sizeDelta = new Vector2 (18, 18);
			}

			mainCameraScript.target = MainPlayer.transform;
			mainCameraScript.setPlayerCamera ();

			OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.ChangeMainPlayer));
		}

		public void InitHostPlayer (GamePlayer player)
		{
			HostPlayer = player;
			HostPlayer.IsHostPlayer = true;
			Debug.Log ("******************** Setting Host Player: ");
		}

		/// <summary>
		/// DeviceViewPrefab must already be set. The rider goes into PlayerList here, before it has
		/// a bike, and the subscription is what later triggers DeviceViewInited.
		/// </summary>
		public void AddDeviceView (GamePlayer player)
		{
			GameObject deviceViewObj = GameObject.Instantiate<GameObject> (DeviceViewPrefab, Vector3.zero, Quaternion.identity);
			Transform deviceViewTransform = deviceViewObj.transform;
			DeviceView deviceView = deviceViewObj.AddComponent<DeviceView> ();
			deviceView.Player = player;
			deviceView.DeviceViewEvent += DeviceView_DeviceViewEvent;
			player.DeviceView = deviceViewTransform;

			PlayerList.Add (player);
		}

		void DeviceView_DeviceViewEvent (object sender, DeviceViewEventArgs e)
		{

			DeviceView deviceView = (DeviceView)sender;

			switch (e.Action) {
			case DeviceViewEventAction.Inited:
				// The handler is detached before routing, so a second Inited from the same view
				// adds nothing.
				deviceView.DeviceViewEvent-=DeviceView_DeviceViewEvent;
				DeviceViewInited (deviceView.Player);
				break;
			}
		}

		/// <summary>
		/// add the offline player.
		/// </summary>
		/// <param name="player"> Current player.</param>
		public void AddOfflinePlayer (GamePlayer player)
		{
			// The offline path always resets the rider to its spawn point. The bike prefab is
			// picked as cloth modulo the prefab count, so cloth 5 with 3 prefabs uses prefab 2,
			// while a negative cloth gives a negative index that throws.
			Transform sp = m_SPItems [player.spawnIndex % m_SPItems.Count];
			player.rotation = sp.rotation;
			player.currentWaypointIndex = 0;
			player.position = sp.position;
			UnityEngine.Object go = Prefabs [player.user.cloth % Prefabs.Count];
			GameObject playerObj = GameObject.Instantiate (go, player.position, player.rotation) as GameObject;
			Transform playerTransform = playerObj.transform;
			OfflinePlayer offlinePlayer = playerObj.AddComponent<OfflinePlayer> ();
			offlinePlayer.player = player;
			// Loop-end and init events from this bike reach Racer_PlayerEvent, which drives
			// finishing through CheckPlayerFinished.
			offlinePlayer.PlayerEvent += Racer_PlayerEvent;
			player.transform = playerTransform;

			player.speedRecords = new System.Collections.ArrayList ();
			player.cadRecords = new System.Collections.ArrayList ();
			player.powerRecords = new System.Collections.ArrayList ();
			player.heartRatingRecords = new System.Collections.ArrayList ();
			player.maxCad = player.maxPower = player.maxHeart = 0;
			player.maxSpeed = 0f;
			player.cadCount = player.powerCount = player.heartCount = 0;

			playerTransform.localScale = new Vector3 (1f, 1f, 1f);

			// Control is enabled but held stopped, so the bike stays at its spawn point.
			BikeControl control = player.transform.GetComponent<BikeControl> ();
			control.activeControl = true;
			control.Stopped = true;

			playerTransform.forward = sp.forward;
			// The route manager needs the final transform and forward direction to work out the
			// current waypoint index and grounding, so these calls follow the placement.
			RouteManager routeMgr = player.transform.GetComponent<RouteManager> ();
			routeMgr.gamePlayer = player;
			routeMgr.CalCurrentIndex ();
			routeMgr.OnGroundCheck ();

			// Each beacon is parented under the progress object, found by name on every call, and
			// starts at local height 4.5 with the small marker size.
			RectTransform beacon = GameObject.Instantiate<GameObject> (PlayerBeaconPrefab).GetComponent<RectTransform> ();
			beacon.SetParent (GameObject.Find ("进度").transform);
			beacon.localPosition = new Vector3 (0f, 4.5f, 0f);
			beacon.sizeDelta = new Vector2 (7, 9);

			player.beacon = beacon;
			RacerList.Add (player);
			RacingPlayerList.Add (player);
			// The row is made before the camera switch, so IsTop is still false here and the
			// highlight comes from a later UpdateNearby.
			addNearbyItem (player);

			// The host takes the camera; failing that, the first non-observer added while no main
			// rider exists does.
			if (player.IsHostPlayer && !player.IsObserver) {
				ChangeMainPlayerCamera (player, false);
			}


			if (!player.IsObserver && MainPlayer == null) {
				ChangeMainPlayerCamera (player, false);
			}
		}

		/// <summary>
		/// Adds the player.
		/// </summary>
		/// <param name="player">Player.</param>
		public void AddPlayer (GamePlayer player)
		{
			// Unlike the offline path, a rider arriving with a non-zero position keeps it, and
			// only a zero position is replaced by the spawn point.
			Transform sp = m_SPItems [player.spawnIndex % m_SPItems.Count];
			if (player.position == Vector3.zero) {
				player.rotation = sp.rotation;
				player.currentWaypointIndex = 0;
				player.position = sp.position;
			}
			UnityEngine.Object go = Prefabs [player.user.cloth % Prefabs.Count];
			GameObject playerObj = GameObject.Instantiate (go, player.position, player.rotation) as GameObject;
			Transform playerTransform = playerObj.transform;

			NetworkPlayer networkPlayer = playerObj.AddComponent<NetworkPlayer> ();
			networkPlayer.Player = player;
			player.transform = playerTransform;

			player.speedRecords = new System.Collections.ArrayList ();
			player.cadRecords = new System.Collections.ArrayList ();
			player.powerRecords = new System.Collections.ArrayList ();
			player.heartRatingRecords = new System.Collections.ArrayList ();
			player.maxCad = player.maxPower = player.maxHeart = 0;
			player.maxSpeed = 0f;
			player.cadCount = player.powerCount = player.heartCount = 0;

			playerTransform.localScale = new Vector3 (1f, 1f, 1f);

			BikeControl control = player.transform.GetComponent<BikeControl> ();
			control.activeControl = true;
			control.Stopped = true;

			playerTransform.forward = sp.forward;
			RouteManager routeMgr = player.transform.GetComponent<RouteManager> ();
			routeMgr.gamePlayer = player;
			routeMgr.CalCurrentIndex ();
			routeMgr.OnGroundCheck ();

			RectTransform beacon = GameObject.Instantiate<GameObject> (PlayerBeaconPrefab).GetComponent<RectTransform> ();
			beacon.SetParent (GameObject.Find ("进度").transform);
			beacon.localPosition = new Vector3 (0f, 4.5f, 0f);
			beacon.sizeDelta = new Vector2 (7, 9);

			player.beacon = beacon;
			RacerList.Add (player);
			RacingPlayerList.Add (player);

			if (player.IsHostPlayer && !player.IsObserver) {
				ChangeMainPlayerCamera (player, false);
			}

			if (!player.IsObserver && MainPlayer == null) {
				ChangeMainPlayerCamera (player, false);
			}

			//add nearby item.
			addNearbyItem (player);
		}

		/// <summary>
		/// Adds the network player.
		/// </summary>
		/// <param name="player">Player.</param>
		public void AddNetworkPlayer (GamePlayer player)
		{
			// The spawn point is used only for the facing direction, because callers have already
			// filled a zero position from a spawn point. This path also adds the rider to
			// PlayerList itself, since it never passes through AddDeviceView.
			Transform sp = m_SPItems [player.spawnIndex % m_SPItems.Count];
			UnityEngine.Object go = Prefabs [player.user.cloth % Prefabs.Count];
			GameObject playerObj = GameObject.Instantiate (go, player.position, player.rotation) as GameObject;
			Transform playerTransform = playerObj.transform;
			playerTransform.localScale = new Vector3 (1f, 1f, 1f);

			NetworkViewPlayer networkPlayer = playerObj.AddComponent<NetworkViewPlayer> ();
			networkPlayer.Player = player;
			player.transform = playerTransform;

			player.speedRecords = new System.Collections.ArrayList ();
			player.cadRecords = new System.Collections.ArrayList ();
			player.powerRecords = new System.Collections.ArrayList ();
			player.heartRatingRecords = new System.Collections.ArrayList ();
			player.maxCad = player.maxPower = player.maxHeart = 0;
			player.maxSpeed = 0f;
			player.cadCount = player.powerCount = player.heartCount = 0;
			BikeControl control = player.transform.GetComponent<BikeControl> ();
			control.activeControl = true;
			control.Stopped = true;

			playerTransform.forward = sp.forward;
			RouteManager routeMgr = player.transform.GetComponent<RouteManager> ();
			routeMgr.gamePlayer = player;
			routeMgr.CalCurrentIndex ();
			routeMgr.OnGroundCheck ();
			// Extra step on this path: the bike is turned toward its waypoint after the index is
			// computed.
			routeMgr.LookAtWayPoint ();

			RectTransform beacon = GameObject.Instantiate<GameObject> (PlayerBeaconPrefab).GetComponent<RectTransform> ();
			beacon.SetParent (GameObject.Find ("进度").transform);
			beacon.localPosition = new Vector3 (0f, 4.5f, 0f);
			beacon.sizeDelta = new Vector2 (7, 9);

			player.beacon = beacon;
			RacerList.Add (player);
			RacingPlayerList.Add(player);
			PlayerList.Add (player);

			if (player.IsHostPlayer && !player.IsObserver) {
				ChangeMainPlayerCamera (player, false);
			}

			if (!player.IsObserver && MainPlayer == null) {
				ChangeMainPlayerCamera (player, false);
			}
			//add nearby item.
			addNearbyItem (player);

			// In match type 2 the rider is marked Started as soon as it arrives, without waiting
			// for the countdown.
			if (GameDataManager.Instance.MatchInfo.matchType == 2) {
				player.MatchState = EMatchState.Started;
			}
		}

		/// <summary>
		/// The spawn point comes from PlayerList.Count rather than spawnIndex. Observers get a
		/// larger model and join only ObPlayerList, with no beacon or nearby row.
		/// </summary>
		public void AddObPlayer (GamePlayer player)
		{
			Transform sp = m_SPItems [PlayerList.Count % m_SPItems.Count];
			player.rotation = sp.rotation;
			player.currentWaypointIndex = 0;
			player.position = sp.position;
			GameObject playerObj = GameObject.Instantiate (ObPlayerPrefab, player.position, player.rotation);
			Transform playerTransform = playerObj.transform;
			ObViewPlayer obPlayer = playerObj.AddComponent<ObViewPlayer> ();
			obPlayer.Player = player;
			obPlayer.PlayerEvent += Racer_PlayerEvent;
			player.transform = playerTransform;

			player.speedRecords = new System.Collections.ArrayList ();
			player.cadRecords = new System.Collections.ArrayList ();
			player.powerRecords = new System.Collections.ArrayList ();
			player.heartRatingRecords = new System.Collections.ArrayList ();
			player.maxCad = player.maxPower = player.maxHeart = 0;
			player.maxSpeed = 0f;
			player.cadCount = player.powerCount = player.heartCount = 0;

			playerTransform.localScale = new Vector3 (1.2f, 1.2f, 1.2f);

			ObPlayerList.Add (player);
		}

		/// <summary>
		/// Same as AddObPlayer except that the OfflineObPlayer component is attached.
		/// </summary>
		public void AddOfflineObPlayer (GamePlayer player)
		{
			Transform sp = m_SPItems [PlayerList.Count % m_SPItems.Count];
			player.rotation = sp.rotation;
			player.currentWaypointIndex = 0;
			player.position = sp.position;
			GameObject playerObj = GameObject.Instantiate (ObPlayerPrefab, player.position, player.rotation);
			Transform playerTransform = playerObj.transform;

			OfflineObPlayer obPlayer = playerObj.AddComponent<OfflineObPlayer> ();
			obPlayer.Player = player;
			obPlayer.PlayerEvent += Racer_PlayerEvent;

			player.transform = playerTransform;

			player.speedRecords = new System.Collections.ArrayList ();
			player.cadRecords = new System.Collections.ArrayList ();
			player.powerRecords = new System.Collections.ArrayList ();
			player.heartRatingRecords = new System.Collections.ArrayList ();
			player.maxCad = player.maxPower = player.maxHeart = 0;
			player.maxSpeed = 0f;
			player.cadCount = player.powerCount = player.heartCount = 0;

			playerTransform.localScale = new Vector3 (1.2f, 1.2f, 1.2f);

			ObPlayerList.Add (player);
		}

		/// <summary>
		/// Destroys the rider's bike, beacon and row, then removes it from all five lists; a null
		/// player skips the destroy step and the Remove calls simply find nothing.
		/// </summary>
		protected void RemovePlayer (GamePlayer player)
		{
			if (player != null) {
				if (player.transform != null) {
					GameObject.Destroy (player.transform.gameObject);
				}
				if (player.beacon != null) {
					GameObject.Destroy (player.beacon.gameObject);
				}
				if (player.nearbyItem != null) {
					GameObject.Destroy (player.nearbyItem.gameObject);
				}
				player.transform = null;
				player.beacon = null;
				player.nearbyItem = null;
				Debug.Log ("offline Player:" + player.user.nickname);
			}

			RacerList.Remove (player);
			FinishedPlayerList.Remove (player);
			RacingPlayerList.Remove (player);
			ObPlayerList.Remove (player);
			PlayerList.Remove (player);
		}

		/// <summary>
		/// Spawn and GMEntry add one rider and Entry adds a batch, each skipping any userId already
		/// in PlayerList; other actions update racers, forward results to listeners, or restart.
		/// </summary>
		public void NetworkPlayer_NetworkPlayerEvent (object sender, NetworkPlayerEventArgs e)
		{
			switch (e.Action) {
			case NetworkAgentAction.Spawn:
			case NetworkAgentAction.GMEntry:
				Debug.Log ("Spawn player:" + e.Player.nickname);
				if (!CheckPlayerExists (e.Player.userId)) {
					RankUser user = e.Player.Clone () as RankUser;
					GamePlayer player = new GamePlayer ();
					player.user = user;
					player.speed = 0;
					player.steer = 0;
					player.cadence = 0;
					player.position = user.p;
					player.rotation = user.rotation;
					player.currentWaypointIndex = user.currentWaypointIndex;
					Debug.Log ("CMD_3D_GAME_Spawn player:" + user.nickname);
					// A zero position means none was sent, so the next spawn point is used; for
					// example, with 3 riders already listed and 4 spawn points, point 3 is used.
					if (player.position.Equals (Vector3.zero)) {
						player.position = m_SPItems [PlayerList.Count % m_SPItems.Count].position;
						player.rotation = m_SPItems [PlayerList.Count % m_SPItems.Count].rotation;
					}

					AddNetworkPlayer (player);
				}

				break;
			case NetworkAgentAction.Entry:
				// Spawn points follow the batch index i, so users skipped as existing still use up
				// an index.
				for (int i = 0; i < e.PlayerList.Count; i++) {
					Debug.Log ("CMD_3D_GAME_ENTRY player:" + e.PlayerList [i].nickname + "," + e.PlayerList [i].userId);
					if (!CheckPlayerExists (e.PlayerList [i].userId)) {
						
						RankUser user = e.PlayerList [i].Clone () as RankUser;
						GamePlayer player = new GamePlayer ();
						player.user = user;
						player.speed = 0;
						player.steer = 0;
						player.cadence = 0;
						player.position = user.p;
						player.rotation = user.rotation;
						player.currentWaypointIndex = user.currentWaypointIndex;
						Debug.Log ("ENTRY player:" + e.PlayerList [i].nickname + "," + e.PlayerList [i].userId);
						if (player.position.Equals (Vector3.zero)) {
							player.position = m_SPItems [i % m_SPItems.Count].position;
							player.rotation = m_SPItems [i % m_SPItems.Count].rotation;
						}
						AddNetworkPlayer (player);
					}
				}

				// Raised once after the batch, even when every user was already present.
				OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.Inited));

				break;
			case NetworkAgentAction.Offline:
				// Only RacerList is searched, so an observer going offline is not removed here.
				for (int i = 0; i < RacerList.Count; i++) {
					if (RacerList [i].user.userId == e.Data.userId) {
						RemovePlayer (RacerList [i]);
						break;
					}
				}

				break;
			case NetworkAgentAction.Start:
				Debug.Log("NetworkAgentAction.Start");
				OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.Start));
				break;
			case NetworkAgentAction.Stop:
				break;
			case NetworkAgentAction.Data:
				// Remote racers' distance, speed, cadence and time are set from the message, power
				// and heart on the user copy; a racing rider's message (one a second) is recorded. A
				// rider who entered the running match starts once its own race time runs.
				for (int i = 0; i < RacerList.Count; i++) {
					if (RacerList [i].user.userId == e.Data.userId) {
						RacerList [i].user.distance = e.Data.distance;
						RacerList [i].user.raceTime = e.Data.raceTime;
						RacerList [i].user.speed = e.Data.speed;
						RacerList [i].user.cadence = e.Data.cadence;
						RacerList [i].distance = e.Data.distance;
						RacerList [i].speed = e.Data.speed;
						RacerList [i].cadence = e.Data.cadence;
						RacerList [i].raceTime = e.Data.raceTime;

						RacerList [i].user.power = e.Data.power;
						RacerList [i].user.heart = e.Data.heart;
						if (MatchState == EMatchState.Started && RacerList [i].MatchState != EMatchState.Finished && e.Data.raceTime > 0)
							RacerList [i].MatchState = EMatchState.Started;
						if (RacerList [i].MatchState == EMatchState.Started)
							PlayerBehaviour.Record (RacerList [i], e.Data.speed, e.Data);
						break;
					}
				}

				break;
			case NetworkAgentAction.LoopFinished:
				break;
			case NetworkAgentAction.LoopRank:
				break;
			case NetworkAgentAction.NetworkState:

				Debug.Log ("++++++++++++++++++++++++++++ " + e.NetworkState);
				OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.NetworkState, e.NetworkState));
				break;
			case NetworkAgentAction.Records:
				OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.UpdatePlayerParkRecords, e.RankList));
				break;
			case NetworkAgentAction.Restart:
				Debug.Log ("++++++++++++++++++++ Process Restart Action");
				RestartGameProcess ();
				break;
			case NetworkAgentAction.Rank:
				OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.UpdateParkWeekRank, e.RankList));
				break;
			}
		}

		/// <summary>
		/// The rider is found from the sender's concrete type; any sender that is none of the first
		/// three is cast to OfflineObPlayer, and that cast throws for other types.
		/// </summary>
		private void Racer_PlayerEvent (object sender, PlayerEventArgs e)
		{
			GamePlayer player = null;
			if (sender is OfflinePlayer) {
				OfflinePlayer offlinePlayer = (OfflinePlayer)sender;
				player = offlinePlayer.player;
			} else if (sender is ObViewPlayer) {
				ObViewPlayer obViewPlayer = (ObViewPlayer)sender;
				player = obViewPlayer.Player;
			} else if (sender is NetworkPlayer) {
				NetworkPlayer networkPlayer = (NetworkPlayer)sender;
				player = networkPlayer.Player;
			} else {
				OfflineObPlayer offlineObPlayer = (OfflineObPlayer)sender;
				player = offlineObPlayer.Player;
			}
			switch (e.Action) {
			case PlayerEventAction.Inited:
				// Only the rider currently followed becomes the data manager's current player.
				if (player.IsTop){
					GameDataManager.getInstance ().CurrentPlayer = player.user;
				}

				UpdateNearby ();
				break;
			case PlayerEventAction.LoopFinished:
				CheckPlayerFinished (player);
				break;
			}
		}

		/// <summary>
		/// Anchors and pivot are placed at the top-left, so a negative anchored y moves a row down
		/// the list.
		/// </summary>
		public void addNearbyItem (GamePlayer player)
		{
			RectTransform item = (GameObject.Instantiate<GameObject> (NearbyPlayerItemPrefab)).GetComponent<RectTransform> ();
			item.SetParent (nearbyCtrl.transform, false);
			item.anchorMax = Vector2.up;
			item.anchorMin = Vector2.up;
			item.pivot = Vector2.up;
			item.localScale = Vector3.one;
			item.localPosition = Vector3.zero;
			player.nearbyItem = item;
			if (player.user != null) {
				RankUserItem rankItem = item.GetComponent<RankUserItem> ();
				rankItem.popComps ();
				rankItem.nameText.text = string.Format ("{0} ", player.user.nickname);
				// Under 1000 the distance is shown in metres, otherwise divided by 1000 and shown
				// in km. The "###.##" format drops leading and trailing zeros, so 12500 shows
				// "12.5km" and 0.5 shows ".5m".
				if (player.user.distance < 1000) {
					float distance = player.user.distance;
					if (distance <= 0) {
						rankItem.kmText.text = "0m";
					} else {
						rankItem.kmText.text = string.Format ("{0:###.##}m", distance);
					}
				} else {
					float kmDouble = player.user.distance / 1000;
					rankItem.kmText.text = string.Format ("{0:###.##}km", kmDouble);
				}
				rankItem.user = player.user;
				if(player.IsTop){
					rankItem.backgroundImage.sprite = Resources.Load<Sprite>("image_player");
				}

				// Callers add the rider to RacerList first, so Count includes it; rows are 84
				// units apart, so the third racer slides to 168 below the top.
				float position = (float)(RacerList.Count - 1) * 84;
				((RectTransform)rankItem.transform).DOAnchorPos (new Vector2 (0f, -position), 0.25f);

				rankItem.Player = player;
			}
		
			// Height allows one spare row, so 3 racers give 336.
			nearbyCtrl.GetComponent<RectTransform> ().SetSizeWithCurrentAnchors (RectTransform.Axis.Vertical, (float)(RacerList.Count + 1) * 84);
		}

		private void GetSpawnPoints ()
		{
			// Spawn points are kept in the order the manager returns them, and that order decides
			// which rider starts where.
			SpawnPointManager spawnMgr = GameObject.Find ("SpawnPoints").GetComponent<SpawnPointManager> ();
			m_SPItems = new List<Transform> ();
			foreach (SpawnPointItem item in spawnMgr.GetWaypointItems()) {
				m_SPItems.Add (item.transform);
			}
		}

		/// <summary>
		/// Only match type 1 starts here, through the host's player component chosen by role;
		/// HostPlayer must already have a bike transform.
		/// </summary>
		public void StartGame ()
		{
			if (GameDataManager.getInstance ().MatchInfo.matchType == 1) {
				if (HostPlayer.RoleType == RoleType.Observer) {
					ObViewPlayer player = HostPlayer.transform.GetComponent<ObViewPlayer> ();
					player.StartMatch ();
				} else {
					NetworkPlayer player = HostPlayer.transform.GetComponent<NetworkPlayer> ();
					player.StartMatch ();
				}

			}
		}

		/// <summary>
		/// Coroutine, so a MonoBehaviour must run it with StartCoroutine. It raises StartCounter at
		/// 5, 4, 3, 2 and 1, one second apart, then CounterFinished; after that it resets RaceTime
		/// and marks every PlayerList entry Started, observers included.
		/// </summary>
		public IEnumerator StartMatchCounter ()
		{
			Countdown = 5;
			OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.StartCounter));
			yield return new WaitForSeconds (1.0f);
			Countdown = 4;
			OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.StartCounter));
			yield return new WaitForSeconds (1.0f);
			Countdown = 3;
			OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.StartCounter));
			yield return new WaitForSeconds (1.0f);
			Countdown = 2;
			OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.StartCounter));
			yield return new WaitForSeconds (1.0f);
			Countdown = 1;
			OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.StartCounter));
			yield return new WaitForSeconds (1.0f);
			Countdown = 0;
			OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.CounterFinished));
			MatchState = EMatchState.Started;
			RaceTime = 0;
			for (int i = 0; i < PlayerList.Count; i++) {
				PlayerList [i].MatchState = EMatchState.Started;
			}
		}


		/// <summary>
		/// 更新附近的人
		/// </summary>
		public void UpdateNearby ()
		{
			// Does nothing before Init or while waiting, so rows stay where addNearbyItem placed
			// them until the match starts.
			if (RacerList == null) {
				return;
			}

			if (MatchState == EMatchState.Waiting) {
				return;
			}

			float position = 0;

			try {

				// Sorts by descending distance, so the leader comes first; List.Sort is not
				// stable, so riders with equal distance may swap between refreshes.
				RacerList.Sort (delegate(GamePlayer a, GamePlayer b) {
					if (a.user.distance < b.user.distance) {
						return 1;
					} else if (a.user.distance > b.user.distance) {
						return -1;
					} else {
						return 0;
					}
				});

				for (int i = 0; i < RacerList.Count; i++) {
					GamePlayer p = RacerList [i];
					if (p.user == null) {
						continue;
					}
					if (p.nearbyItem != null) {

						RankUserItem rankItem = p.nearbyItem.GetComponent<RankUserItem> ();
						rankItem.Player = p;
						rankItem.nameText.text = string.Format ("{0}", p.user.nickname);
						if (p.user.distance < 1000) {
							float distance = p.user.distance;
							if (distance <= 0) {
								rankItem.kmText.text = "0m";
							} else {
								rankItem.kmText.text = string.Format ("{0:###.##}m", distance);
							}
						} else {
							float kmDouble = p.user.distance / 1000;
							rankItem.kmText.text = string.Format ("{0:###.##}km", kmDouble);
						}

						if (!p.IsTop) {
							// The stripe follows the rank index i, which still counts riders that
							// were skipped above.
							if (i % 2 == 0) {
								rankItem.backgroundImage.sprite = Resources.Load<Sprite> ("image_right2");
							} else {
								rankItem.backgroundImage.sprite = Resources.Load<Sprite> ("image_right3");
							}
						} else {
							rankItem.backgroundImage.sprite = Resources.Load<Sprite>("image_player");
						}

						// The offset grows only for riders that have a row, so rows stack without
						// gaps, 84 units apart.
						p.nearbyItem.DOAnchorPos (new Vector2 (0f, -position), 0.25f);
						position += 84;
					}
				}
			} catch (Exception exc) {
				Debug.Log (exc.StackTrace);
				Debug.LogError (exc);
			}
		}

		/// <summary>
		/// The finished state selects one display mode and any other state the other; the whole
		/// RacerList is passed in its current sorted order.
		/// </summary>
		public void UpdateRankList ()
		{
			topRankCtrl.totalMiles = TotalDistance;
			if (MatchState == EMatchState.Finished) {
				topRankCtrl.showType = 1;
			} else {
				topRankCtrl.showType = 2;
			}
			topRankCtrl.UpdateRank (RacerList);
		}

		protected void CheckMatchFinished ()
		{
			// With no racers the match never finishes here.
			if (RacerList.Count == 0) {
				return;
			}

			if (MatchState == EMatchState.Finished) {
				return;
			}

			// The match ends only when every racer is Finished; the state guard above means
			// MatchFinished is raised once.
			bool isFinished = true;
			for (int i = 0; i < RacerList.Count; i++) {
				if (RacerList [i].MatchState != EMatchState.Finished) {
					isFinished = false;
					break;
				}
			}
			if (isFinished) {
				MatchState = EMatchState.Finished;

				OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.MatchFinished));
			}
		}

		/// <summary>
		/// Runs when a bike reports a loop end. Types 1 and 4 finish on loops (matchLoop 3 with
		/// CurrentLoop 3 finishes), type 3 on distance (matchMiles 10000 with distance 10020
		/// finishes), and any other type on the first loop end of a non-circular route, never on a
		/// circular one. It returns true whenever the rule is met, but the lists and event change
		/// only on the first call. MainPlayer must be set.
		/// </summary>
		public bool CheckPlayerFinished (GamePlayer player)
		{
			if (GameDataManager.getInstance ().MatchInfo.matchType == 1) {
				if (GameDataManager.getInstance ().MatchInfo.matchLoop <= player.CurrentLoop) {
					if (player.MatchState != EMatchState.Finished) {
						player.MatchState = EMatchState.Finished;
						FinishedPlayerList.Add (player);
						RacingPlayerList.Remove (player);
						if (MainPlayer.MatchState == EMatchState.Finished) {
							AutoFollow = true;
						}
						OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.PlayerMatchFinished, player));
					}
					return true;
				}
			} else if (GameDataManager.getInstance ().MatchInfo.matchType == 3) {
				if (GameDataManager.getInstance ().MatchInfo.matchMiles <= player.user.distance) {
					if (player.MatchState != EMatchState.Finished) {
						player.MatchState = EMatchState.Finished;
						FinishedPlayerList.Add (player);
						RacingPlayerList.Remove (player);
						if (MainPlayer.MatchState == EMatchState.Finished) {
							AutoFollow = true;
						}

						OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.PlayerMatchFinished, player));
					}
					return true;
				}
			} else if (GameDataManager.getInstance ().MatchInfo.matchType == 4) {

				if (GameDataManager.getInstance ().MatchInfo.matchLoop <= player.CurrentLoop) {
					if (player.MatchState != EMatchState.Finished) {
						player.MatchState = EMatchState.Finished;

						FinishedPlayerList.Add (player);
						RacingPlayerList.Remove (player);

						Debug.Log ("Player Finished Match: " + player.user.nickname);
						if (MainPlayer.MatchState == EMatchState.Finished) {
							AutoFollow = true;
						}

						OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.PlayerMatchFinished, player));
					}
					return true;
				}
			} else {
				if (!IsCircular) {
					if (player.MatchState != EMatchState.Finished) {
						player.MatchState = EMatchState.Finished;
						FinishedPlayerList.Add (player);
						RacingPlayerList.Remove (player);
						if (MainPlayer.MatchState == EMatchState.Finished) {
							AutoFollow = true;
						}

						OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.PlayerMatchFinished, player));
					}
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Tears down every PlayerList rider's device view, bike, beacon and row, empties the racer
		/// lists, passes the empty list to the rank control and resets state to Waiting. MainPlayer
		/// and HostPlayer must both be set when this runs.
		/// </summary>
		public void RestartGameProcess ()
		{
			GameDataManager.getInstance ().IsMatchInited = false;

			for (int i = 0; i < PlayerList.Count; i++) {

				if (PlayerList [i].DeviceView != null) {
					GameObject.Destroy (PlayerList [i].DeviceView.gameObject);
				}
				if (PlayerList [i].transform != null) {
					GameObject.Destroy (PlayerList [i].transform.gameObject);
				}
				if (PlayerList [i].beacon != null) {
					GameObject.Destroy (PlayerList [i].beacon.gameObject);
				}
				if (PlayerList [i].nearbyItem != null) {
					GameObject.Destroy (PlayerList [i].nearbyItem.gameObject);
				}
				PlayerList [i].transform = null;
				PlayerList [i].beacon = null;
				PlayerList [i].nearbyItem = null;
				PlayerList [i].DeviceView = null;
				Debug.Log ("offline Player:" + PlayerList [i].user.nickname);
			}

			// ObPlayerList is not cleared, so observer entries stay in it after a restart.
			PlayerList.Clear ();
			RacerList.Clear ();
			RacingPlayerList.Clear ();
			FinishedPlayerList.Clear ();
			RaceTime = 0;

			topRankCtrl.UpdateRank (RacerList);
			nearbyCtrl.Clear ();
			dashboard.CleanData ();

			MainPlayer.IsTop = false;
			HostPlayer.IsHostPlayer = false;
			MainPlayer = null;
			HostPlayer = null;

			MatchState = EMatchState.Waiting;

			OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.RestartGame));
		}

		/// <summary>
		/// Linear search by userId over PlayerList; every entry must already have a user.
		/// </summary>
		protected bool CheckPlayerExists (int userId)
		{
			for (int i = 0; i < PlayerList.Count; i++) {
				if (PlayerList [i].user.userId == userId) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Types 0 and 4 restart in place; other types hand the restart to the host's player
		/// component, chosen by role.
		/// </summary>
		public void RestartGame ()
		{
			int matchType = GameDataManager.getInstance ().MatchInfo.matchType;

			Debug.Log ("++++++++++++++++++++ matchinfo: " + GameDataManager.Instance.MatchInfo);
			if (HostPlayer.RoleType == RoleType.Observer) {

				if (matchType == 0 || matchType == 4) {
					RestartGameProcess ();
				} else {
					ObViewPlayer obPlayer = HostPlayer.transform.GetComponent<ObViewPlayer> ();
					obPlayer.RestartGame ();
				}
			} else {
				if (matchType == 0 || matchType == 4) {
					RestartGameProcess ();
				} else {
					NetworkPlayer networkPlayer = HostPlayer.transform.GetComponent<NetworkPlayer> ();
					networkPlayer.RestartGame ();
				}
			}
		}

		/// <summary>
		/// The host's Inited sets the rank bar total: matchMiles for type 3, otherwise loop length
		/// times loop count (2.5 times 4 gives 10). The rider then takes the offline path for types
		/// 0 and 4 and the networked path otherwise.
		/// </summary>
		private void DeviceViewInited(GamePlayer Player){
			if(Player.IsHostPlayer){
				//host player.
				if (GameDataManager.Instance.MatchInfo.matchType == 3) {
					topRankCtrl.totalMiles = GameDataManager.Instance.MatchInfo.matchMiles;
				} else {
					topRankCtrl.totalMiles = oneLoopMiles * GameDataManager.Instance.MatchInfo.matchLoop;
				}
				OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.HostPlayerDeviceConnected));
			}

			if (GameDataManager.getInstance ().MatchInfo.matchType == 0) {
				if (Player.RoleType == RoleType.Player) {
					AddOfflinePlayer (Player);
				} else {
					AddOfflineObPlayer (Player);
				}
			} else if (GameDataManager.getInstance().MatchInfo.matchType == 4) {
				if (Player.RoleType == RoleType.Player) {
					AddOfflinePlayer (Player);
				} else {
					AddOfflineObPlayer (Player);
				}
			} else {
				if (Player.RoleType == RoleType.Player) {
					AddPlayer (Player);
				} else {
					AddObPlayer (Player);
				}
			}

			// For types 0 and 4 the host's arrival also completes match setup, since no network
			// Entry message raises Inited there.
			if (Player.IsHostPlayer) {
				if (GameDataManager.getInstance().MatchInfo.matchType == 0 || GameDataManager.getInstance().MatchInfo.matchType == 4) {
					OnRaiseEvent (new MatchJudeEventArgs (MatchJudeAction.Inited));
				}
			}
		}
	}
}
