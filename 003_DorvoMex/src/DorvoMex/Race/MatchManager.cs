using System.Collections.Generic;
using DorvoMex.Player;
using EvdeDor.Entites;
using UnityEngine;
using UnityEngine.UI;

namespace DorvoMex.Race
{
	/// <summary>
	/// The race scene's owner of MatchJudge: hands it the scene's prefabs, adds the riders, runs it
	/// every frame and cleans it up. Once the host's device has told the match type, it adds the
	/// race-mode component, whose Awake reads the UI fields below.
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
		/// Runs after every Awake, so the rank controls MatchJudge.Init looks up are ready.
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
			judge.ProgressPoints = new List<Vector2> ();
			judge.MatchState = EMatchState.Init;
			judge.MatchJudeEvent += MatchJudge_MatchJudeEvent;
			judge.Init ();
			gameResultDialog.restartBtn.onClick.AddListener (judge.RestartGame);
			judge.AddPlayers (GameDataManager.getInstance ().EntryPlayerCount);
		}

		void Update ()
		{
			MatchJudge.Instance.Update ();
		}

		void OnDestroy ()
		{
			MatchJudge.Instance.MatchJudeEvent -= MatchJudge_MatchJudeEvent;
			MatchJudge.Instance.Clean ();
		}

		/// <summary>
		/// A restart has emptied the rosters, so the riders are added again.
		/// </summary>
		private void MatchJudge_MatchJudeEvent (object sender, MatchJudeEventArgs e)
		{
			switch (e.Action) {
			case MatchJudeAction.HostPlayerDeviceConnected:
				if (raceMode == null) {
					raceMode = AddRaceMode (GameDataManager.getInstance ().MatchInfo.matchType);
				}
				break;
			case MatchJudeAction.RestartGame:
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
		/// Called right after RacingPlayerList is sorted, leader first. With AutoFollow on, once the
		/// followed rider has finished (or there is none) the camera goes to the leader still racing.
		/// </summary>
		public void ChangeToNextPlayer ()
		{
			MatchJudge judge = MatchJudge.Instance;
			if (!judge.AutoFollow || (judge.MainPlayer != null && judge.MainPlayer.MatchState != EMatchState.Finished)) {
				return;
			}
			foreach (GamePlayer p in judge.RacingPlayerList) {
				if (p.RoleType != RoleType.Observer) {
					judge.ChangeMainPlayerCamera (p);
					return;
				}
			}
		}
	}
}
