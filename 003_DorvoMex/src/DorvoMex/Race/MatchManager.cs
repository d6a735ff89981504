using System.Collections.Generic;
using EvdeDor.Entites;
using UnityEngine;
using UnityEngine.UI;

namespace DorvoMex.Race
{
	/// <summary>
	/// The race scene's owner of MatchJudge: hands it the scene's prefabs and the track's progress
	/// points, adds the riders, runs it every frame and cleans it up. Once the host's device has told
	/// the match type, it adds the race-mode component, whose Awake reads the UI fields below. It shows
	/// the countdown, keeps the beacons on the progress bar and wires the result dialog's buttons.
	/// </summary>
	public class MatchManager : MonoBehaviour
	{
		public GameResultDialog gameResultDialog;
		public TopRankControl2 topRankCtrl;
		public Button startGameBtn;
		public RectTransform startTimer;
		public RectTransform MatchTimeRemind;
		public HeadDashboard dashboard;
		public Text RankListTitleText;

		public bool IsCircular;
		public List<GameObject> Prefabs = new List<GameObject> ();
		public GameObject PlayerBeaconPrefab;
		public GameObject NearbyPlayerItemPrefab;
		public GameObject ObPlayerPrefab;
		public GameObject DeviceViewPrefab;
		public GameObject RankItemPrefab;

		private MonoBehaviour raceMode;

		/// <summary>
		/// Runs after every Awake, so the rank controls MatchJudge.Init looks up and the dialog's
		/// buttons are ready. The dialog is hidden once wired; a new match is in Init until it starts
		/// (the online match counts down to its match time only then).
		/// </summary>
		void Start ()
		{
			MatchJudge judge = MatchJudge.Instance;
			judge.IsCircular = IsCircular;
			judge.Prefabs = new List<GameObject> (Prefabs);
			judge.PlayerBeaconPrefab = PlayerBeaconPrefab;
			judge.NearbyPlayerItemPrefab = NearbyPlayerItemPrefab;
			judge.ObPlayerPrefab = ObPlayerPrefab;
			judge.DeviceViewPrefab = DeviceViewPrefab;
			judge.RankItemPrefab = RankItemPrefab;
			judge.ProgressPoints = ProgressPoints ();
			judge.MatchJudeEvent += MatchJudge_MatchJudeEvent;
			judge.Init ();
			judge.MatchState = EMatchState.Init;
			gameResultDialog.restartBtn.onClick.AddListener (judge.RestartGame);
			gameResultDialog.exitBtn.onClick.AddListener (() => Application.Quit ());
			gameResultDialog.rankController.PrepareRankItems (20);
			gameResultDialog.gameObject.SetActive (false);
			judge.AddPlayers (GameDataManager.getInstance ().EntryPlayerCount);
		}

		/// <summary>
		/// Each racer's beacon sits on the progress bar at the profile point of its last waypoint.
		/// </summary>
		void Update ()
		{
			MatchJudge judge = MatchJudge.Instance;
			judge.Update ();
			foreach (GamePlayer p in judge.RacerList) {
				if (p.beacon != null && judge.ProgressPoints.Count > 0) {
					Vector2 point = judge.ProgressPoints [p.currentWaypointIndex % judge.ProgressPoints.Count];
					p.beacon.localPosition = new Vector3 (point.x, point.y + 4.5f, 0f);
				}
			}
		}

		void OnDestroy ()
		{
			MatchJudge.Instance.MatchJudeEvent -= MatchJudge_MatchJudeEvent;
			MatchJudge.Instance.Clean ();
		}

		/// <summary>
		/// The track's altitude profile in the progress bar's space: distance along the bar's width,
		/// height from the lowest to the highest point over its height.
		/// </summary>
		private List<Vector2> ProgressPoints ()
		{
			List<Vector2> profile = FindObjectOfType<AltitudePointManager> ().distancesAndAltitudes;
			Rect bar = ((RectTransform)GameObject.Find ("进度").transform).rect;
			float low = float.MaxValue, high = float.MinValue;
			foreach (Vector2 p in profile) {
				low = Mathf.Min (low, p.y);
				high = Mathf.Max (high, p.y);
			}
			List<Vector2> points = new List<Vector2> ();
			foreach (Vector2 p in profile) {
				points.Add (new Vector2 (bar.x + p.x / profile [profile.Count - 1].x * bar.width, bar.y + (high > low ? (p.y - low) / (high - low) * bar.height : 0f)));
			}
			return points;
		}

		/// <summary>
		/// The countdown shows in startTimer, which hides when it ends. A restart has emptied the
		/// rosters, so the riders are added again. In the single match the result dialog closes (that mode
		/// refills it every frame) and the countdown runs again once the host's device is back, as when the
		/// mode came up.
		/// </summary>
		private void MatchJudge_MatchJudeEvent (object sender, MatchJudeEventArgs e)
		{
			switch (e.Action) {
			case MatchJudeAction.HostPlayerDeviceConnected:
				if (raceMode == null) {
					raceMode = AddRaceMode (GameDataManager.getInstance ().MatchInfo.matchType);
				} else if (raceMode is SinglePlayerMatch) {
					startTimer.gameObject.SetActive (true);
					StartCoroutine (MatchJudge.Instance.StartMatchCounter ());
				}
				break;
			case MatchJudeAction.StartCounter:
				startTimer.GetComponent<Text> ().text = MatchJudge.Instance.Countdown.ToString ();
				break;
			case MatchJudeAction.CounterFinished:
				startTimer.gameObject.SetActive (false);
				break;
			case MatchJudeAction.RestartGame:
				if (raceMode is SinglePlayerMatch) {
					gameResultDialog.gameObject.SetActive (false);
				}
				MatchJudge.Instance.AddPlayers (GameDataManager.getInstance ().EntryPlayerCount);
				break;
			}
		}

		/// <summary>
		/// 0 single, 4 offline multi-player, 2 park; 1 and 3 are online races.
		/// </summary>
		private MonoBehaviour AddRaceMode (int matchType)
		{
			switch (matchType) {
			case 0:
				return gameObject.AddComponent<SinglePlayerMatch> ();
			case 4:
				return gameObject.AddComponent<MutliPlayerOfflineMath> ();
			case 2:
				return gameObject.AddComponent<MutliPlayerOnlinePark> ();
			default:
				return gameObject.AddComponent<MutliPlayerOnlineMatch> ();
			}
		}

		/// <summary>
		/// Called right after RacingPlayerList is sorted, leader first: with AutoFollow on, the camera
		/// goes to the leader still racing. A manual choice turns AutoFollow off until the followed
		/// rider finishes.
		/// </summary>
		public void ChangeToNextPlayer ()
		{
			MatchJudge judge = MatchJudge.Instance;
			if (judge.AutoFollow && judge.RacingPlayerList.Count > 0) {
				judge.ChangeMainPlayerCamera (judge.RacingPlayerList [0]);
			}
		}
	}
}
