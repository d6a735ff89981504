/*
 * Drives the UI of an offline multi-player points race. It wires the start button and result
 * dialog taken from the sibling MatchManager, listens to MatchJudge events, and keeps rank views
 * fresh with InvokeRepeating timers. Before and during the race the realtime ranking refreshes
 * each second. When the match finishes, that refresh stops and the dialog's final ranking
 * refreshes each second until the dialog is closed. Both rankings list finished players first, in
 * finish order, followed by racers sorted by distance. OnDestroy cancels the timers and
 * unsubscribes from the MatchJudge singleton.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using EvdeDor.Entites;
using DorvoMex.Player;

namespace DorvoMex.Race
{
	//多人积分赛
	public class MutliPlayerOfflineMath : MonoBehaviour
	{
		private TopRankControl2 topRankCtrl;
		private GameResultDialog gameResultDialog;
		private HeadDashboard dashboard;
		private RectTransform MatchTimeRemind;
		private Button startGameBtn;
		private Text matchTimeText;
		private RectTransform startTimer;

		/// <summary>
		/// Scratch list rebuilt on every rank refresh and also appended to by UpdateFinalRank, so
		/// whichever of them ran last decides its contents.
		/// </summary>
		private List<GamePlayer> _finalRankList;

		bool showMatchTime = true;

		MatchManager matchManager;

		void Awake()
		{
			Debug.Log("===================== MutliPlayerOfflineMatch");

			matchManager = GetComponent<MatchManager>();

			_finalRankList = new List<GamePlayer>();

			gameResultDialog = gameObject.GetComponent<MatchManager>().gameResultDialog;

			// Closing the dialog also stops the once-per-second final rank refresh that
			// ShowPlayerDashboard and ShowMatchResult start.
			gameResultDialog.cancelBtn.onClick.AddListener(() => {
				gameResultDialog.gameObject.SetActive(false);
				RepeatUpdateMatchFinalRank(false);

			});

			topRankCtrl = matchManager.topRankCtrl;
			startGameBtn = matchManager.startGameBtn;
			// startTimer and MatchTimeRemind are read only when the button is clicked, after Awake
			// and Start have assigned them. The counter coroutine runs on this component, so it
			// stops if this object is destroyed or deactivated.
			startGameBtn.onClick.AddListener (() => {
				startGameBtn.gameObject.SetActive(false);
				startTimer.gameObject.SetActive(true);
				MatchTimeRemind.gameObject.SetActive(false);
				StartCoroutine(MatchJudge.getInstance().StartMatchCounter());
			});
			startTimer = matchManager.startTimer;
		}

		void Start()
		{
			MatchTimeRemind = matchManager.MatchTimeRemind;
			// InitMatchUI at the end of Start writes to matchTimeText, so these assignments must
			// stay before it.
			matchTimeText = MatchTimeRemind.GetComponent<Text>();

			dashboard = matchManager.dashboard;
			dashboard.exitBtn.onClick.AddListener(() =>
			{
				ShowPlayerDashboard();
			});

			matchManager.RankListTitleText.text = "实时排名";

			// MatchJudge is a singleton that outlives this component, which is why OnDestroy
			// removes this handler again.
			MatchJudge.getInstance().MatchJudeEvent += MutliPlayerOfflineMath_MatchJudeEvent;

			InitMatchUI();
			RepeatUpdateTopPlayerData(true);
		}

		void OnDestroy()
		{
			_finalRankList.Clear();
			RepeatUpdateTopPlayerData(false);
			RepeatUpdateMatchRealtimeRank(false);
			RepeatUpdateMatchFinalRank(false);
			// Without this, the singleton's event would keep a delegate pointing at this destroyed
			// component.
			MatchJudge.getInstance().MatchJudeEvent -= MutliPlayerOfflineMath_MatchJudeEvent;

			topRankCtrl = null;
			gameResultDialog = null;
			dashboard = null;
			MatchTimeRemind = null;
			startGameBtn = null;
			matchTimeText = null;
			startTimer = null;

			matchManager = null;

			Resources.UnloadUnusedAssets();

			Debug.Log("MutliPlayerOfflineMatch OnDestroy");
		}

		private void MutliPlayerOfflineMath_MatchJudeEvent(object sender, MatchJudeEventArgs e)
		{
			switch (e.Action)
			{
				// Records the finisher; if they are the top player and the host is not an
				// observer, the result dialog opens now rather than waiting for MatchFinished.
				case MatchJudeAction.PlayerMatchFinished:
					UpdateFinalRank(e.Player);
					if (e.Player.IsTop && !MatchJudge.Instance.HostPlayer.IsObserver)
					{
						Debug.Log("++++++++++++++++ show match result: " + MatchJudge.Instance.HostPlayer.IsObserver);
						ShowMatchResult();
					}
					break;
				case MatchJudeAction.MatchFinished:
					// Switches the top rank control to display mode 1 and stops the realtime
					// refresh, leaving the final rank refresh started by ShowMatchResult in
					// charge.
					topRankCtrl.showType = 1;
					ShowMatchResult();
					RepeatUpdateMatchRealtimeRank(false);
					break;
				// InitMatchUI shows the start button again and restarts the realtime refresh
				// stopped at MatchFinished.
				case MatchJudeAction.RestartGame:
					InitMatchUI();
					break;
				case MatchJudeAction.Start:
					startTimer.gameObject.SetActive(true);
					MatchTimeRemind.gameObject.SetActive(false);
					StartCoroutine(MatchJudge.getInstance().StartMatchCounter());
					break;
				case MatchJudeAction.ChangeMainPlayer:
					if (gameResultDialog.gameObject.activeInHierarchy)
					{
						gameResultDialog.fillGameResult(MatchJudge.Instance.MainPlayer);
					}
					break;
				default:
					break;
			}
		}

		void UpdateMatchFinalRank()
		{
			// Sorts the shared RacingPlayerList in place, farthest first: for distances 120 and 80
			// the comparer returns -1, so the 120 player comes first. Equal distances return 0,
			// and List.Sort is not stable, so tied racers may swap between refreshes.
			MatchJudge.Instance.RacingPlayerList.Sort(delegate (GamePlayer a, GamePlayer b) {
				if (a.distance < b.distance)
				{
					return 1;
				}
				else if (a.distance > b.distance)
				{
					return -1;
				}
				else
				{
					return 0;
				}
			});
			_finalRankList.Clear();
			// Finishers come first in FinishedPlayerList order, then racers by distance, so a
			// finisher always ranks above anyone still racing.
			_finalRankList.AddRange(MatchJudge.Instance.FinishedPlayerList);
			_finalRankList.AddRange(MatchJudge.Instance.RacingPlayerList);
			gameResultDialog.UpdateRank(_finalRankList);

			// The top rank control is overwritten here only after the match has finished; before
			// that, UpdateRealtimeRank fills it.
			if (MatchJudge.Instance.MatchState == EMatchState.Finished)
			{
				Debug.Log("+++++++++++++++++++ final rank list:" + _finalRankList.Count);
				for (int i = 0; i < MatchJudge.Instance.FinishedPlayerList.Count; i++)
				{
					Debug.Log("rank item: " + MatchJudge.Instance.FinishedPlayerList[i].user.nickname);
				}
				Debug.Log("####################################### ");
				topRankCtrl.UpdateRank(_finalRankList);
			}
		}

		void UpdateRealtimeRank()
		{
			MatchJudge.Instance.RacingPlayerList.Sort(delegate (GamePlayer a, GamePlayer b) {
				if (a.distance < b.distance)
				{
					return 1;
				}
				else if (a.distance > b.distance)
				{
					return -1;
				}
				else
				{
					return 0;
				}
			});

			matchManager.ChangeToNextPlayer();

			_finalRankList.Clear();
			_finalRankList.AddRange(MatchJudge.Instance.FinishedPlayerList);
			_finalRankList.AddRange(MatchJudge.Instance.RacingPlayerList);
			topRankCtrl.UpdateRank(_finalRankList);
		}


		/// <summary>
		/// Opened from the dashboard's exit button. It refreshes the realtime ranking once, then
		/// starts the per-second final rank refresh that the dialog's cancel button stops. Restart
		/// is offered only after the match has finished.
		/// </summary>
		protected void ShowPlayerDashboard()
		{
			gameResultDialog.gameObject.SetActive(true);
			gameResultDialog.listTitleText.text = "排名";
			gameResultDialog.fillGameResult(MatchJudge.getInstance().MainPlayer);
			UpdateRealtimeRank();

			RepeatUpdateMatchFinalRank(true);

			if (MatchJudge.getInstance().MatchState == EMatchState.Finished)
			{
				gameResultDialog.restartBtn.gameObject.SetActive(true);
			}
			else
			{
				gameResultDialog.restartBtn.gameObject.SetActive(false);
			}
		}

		protected void ShowMatchResult()
		{
			Debug.Log("+++++++++++++++++ Show Match Result");
			// Cancelling first keeps a single schedule, because InvokeRepeating does not replace
			// an earlier one; a second start without this would refresh twice per second.
			RepeatUpdateMatchFinalRank(false);
			gameResultDialog.gameObject.SetActive(true);
			gameResultDialog.fillGameResult(MatchJudge.getInstance().MainPlayer);
			RepeatUpdateMatchFinalRank(true);

			if (MatchJudge.getInstance().MatchState == EMatchState.Finished)
			{
				gameResultDialog.restartBtn.gameObject.SetActive(true);
			}
			else
			{
				gameResultDialog.restartBtn.gameObject.SetActive(false);
			}
		}

		void UpdateTopPlayerData()
		{
			// Runs every half second; the dialog follows the main player's live result only while
			// the match is Started.
			if (gameResultDialog.gameObject.activeInHierarchy && MatchJudge.getInstance().MatchState == EMatchState.Started)
			{
				gameResultDialog.fillGameResult(MatchJudge.getInstance().MainPlayer);
			}
		}

		void RepeatUpdateTopPlayerData(bool start)
		{
			if (start)
			{
				// InvokeRepeating finds the method by its string name, so renaming
				// UpdateTopPlayerData silently stops it. The first call is immediate, then one
				// every 0.5 seconds.
				InvokeRepeating("UpdateTopPlayerData", 0, 0.5f);
			}
			else
			{
				CancelInvoke("UpdateTopPlayerData");
			}
		}

		void RepeatUpdateMatchFinalRank(bool start)
		{
			if (start)
			{
				InvokeRepeating("UpdateMatchFinalRank", 0, 1);
			}
			else
			{
				CancelInvoke("UpdateMatchFinalRank");
			}
		}

		void RepeatUpdateMatchRealtimeRank(bool start)
		{
			if (start)
			{
				InvokeRepeating("UpdateRealtimeRank", 0, 1);
			}
			else
			{
				CancelInvoke("UpdateRealtimeRank");
			}
		}

		protected void InitMatchUI()
		{
			matchTimeText.text = "等待开始比赛中...";
			MatchTimeRemind.gameObject.SetActive(true);
			startGameBtn.gameObject.SetActive(true);
			startTimer.gameObject.SetActive(false);
			// Mode 2 is set for the waiting phase; MatchFinished switches it to 1.
			topRankCtrl.showType = 2;

			RepeatUpdateMatchRealtimeRank(true);
		}

		private void UpdateFinalRank(GamePlayer player)
		{
			// A player already in the list is skipped, so a repeated finish event does not add
			// them twice.
			if(!_finalRankList.Contains(player))
			{
				_finalRankList.Add(player);
			}
		}
	}
}
