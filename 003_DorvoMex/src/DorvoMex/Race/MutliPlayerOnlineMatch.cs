/*
 * Drives the UI of an online multi-player match, where starting and finishing come as events from
 * the MatchJudge singleton and the host's NetworkPlayer. Awake collects UI references from the
 * sibling MatchManager. Start subscribes to events and runs InitMatchUI, which resets the waiting
 * screen and lets ShowMatchInfo choose between a running timer, a start button for one permitted
 * user, or a countdown to the scheduled time. Ranks are rebuilt each second through
 * InvokeRepeating, and each Repeat helper cancels before starting, so repeated calls never stack.
 * Event handling and InitMatchUI catch exceptions and only log their stack trace.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

using EvdeDor.Entites;

namespace DorvoMex.Race
{
    public class MutliPlayerOnlineMatch : MonoBehaviour
    {
        private TopRankControl2 topRankCtrl;
        private GameResultDialog gameResultDialog;
        private HeadDashboard dashboard;
        /// <summary>
        /// Latest park records delivered by an UpdatePlayerParkRecords event; cleared in OnDestroy.
        /// </summary>
        private List<FinalRankUser> PlayerRecords;
        private RectTransform startTimer;
        private RectTransform MatchTimeRemind;
        private Button startGameBtn;
        private Text matchTimeText;

        bool showMatchTime = true;

        MatchManager matchManager;

        InfoDialog infoDialog;

        List<GamePlayer> _finalRankList;

        void Awake()
        {
            _finalRankList = new List<GamePlayer>();
            matchManager = GetComponent<MatchManager>();
            gameResultDialog = matchManager.gameResultDialog;
            startTimer = matchManager.startTimer;
            gameResultDialog.cancelBtn.onClick.AddListener(() => {
                gameResultDialog.gameObject.SetActive(false);
                RepeatUpdateMatchFinalRank(false);

            });

            topRankCtrl = matchManager.topRankCtrl;
            startGameBtn = matchManager.startGameBtn;
            // Asks the host's NetworkPlayer to start the match. The counter coroutine is not
            // started here but when the MatchJudge Start event arrives.
            startGameBtn.onClick.AddListener(() => {
                MatchJudge.getInstance().HostPlayer.transform.GetComponent<DorvoMex.Player.NetworkPlayer>().StartMatch();
                startGameBtn.gameObject.SetActive(false);
                startTimer.gameObject.SetActive(true);
                MatchTimeRemind.gameObject.SetActive(false);
            });

            startTimer = matchManager.startTimer;
            MatchTimeRemind = matchManager.MatchTimeRemind;
            // The reminder is activated only while its Text is fetched and is then left hidden
            // until InitMatchUI shows it.
            MatchTimeRemind.gameObject.SetActive(true);
            matchTimeText = MatchTimeRemind.GetComponent<Text>();
            MatchTimeRemind.gameObject.SetActive(false);            

            dashboard = matchManager.dashboard;

            matchManager.RankListTitleText.text = "实时排名";
        }

        void Start()
        {
            startTimer.gameObject.SetActive(false);
            // Display mode 1 lasts only until InitMatchUI below sets mode 2.
            topRankCtrl.showType = 1;
            dashboard.exitBtn.onClick.AddListener(() =>
            {
                ShowPlayerDashboard();
            });

			MatchJudge.getInstance().MatchJudeEvent += MutliPlayerOnlineMatch_MatchJudeEvent;

			InitMatchUI();
			// InitMatchUI has already started this refresh; because the helper cancels first, this
			// call leaves one schedule and restarts it immediately.
			RepeatUpdateMatchRealtimeRank(true);
		}

		void Update()
		{
			// Refills the main player's result every frame while the dialog is open and the match
			// is running.
			if (gameResultDialog.gameObject.activeInHierarchy && MatchJudge.getInstance().MatchState == EMatchState.Started)
			{
				gameResultDialog.fillGameResult(MatchJudge.getInstance().MainPlayer);
			}
		}

		void OnDestroy()
		{
			topRankCtrl = null;
			gameResultDialog = null;
			dashboard = null;

			if (PlayerRecords != null)
			{
				PlayerRecords.Clear();
				PlayerRecords = null;
			}
			startTimer = null;
			MatchTimeRemind = null;
			startGameBtn = null;
			matchTimeText = null;

			matchManager = null;

			infoDialog = null;

			if (_finalRankList != null)
			{
				_finalRankList.Clear();
				_finalRankList = null;
			}

			// Needed because MatchJudge outlives this component; leaving the handler attached
			// would keep this destroyed object referenced.
			MatchJudge.getInstance().MatchJudeEvent -= MutliPlayerOnlineMatch_MatchJudeEvent;

			Resources.UnloadUnusedAssets();
			Debug.Log("MutliPlayerOnlineMatch OnDestroy");
		}

		#region UI更新与数据回调

		protected void ShowPlayerDashboard()
		{
			gameResultDialog.gameObject.SetActive(true);
			gameResultDialog.listTitleText.text = "排名";
			gameResultDialog.fillGameResult(MatchJudge.getInstance().MainPlayer);

			// After the finish, the cancel button is hidden so the dialog stays open, and the
			// ranking first shows MatchJudge's RacerList. The per-second final rank refresh
			// started below then replaces it with finished-then-racing order.
			if (MatchJudge.getInstance().MatchState == EMatchState.Finished)
			{
				topRankCtrl.showType = 2;
				gameResultDialog.cancelBtn.gameObject.SetActive(false);
				topRankCtrl.UpdateRank(MatchJudge.getInstance().RacerList);
			}
			else if (MatchJudge.getInstance().MatchState == EMatchState.Started)
			{
				topRankCtrl.showType = 1;
			}
			else
			{
				topRankCtrl.showType = 1;
			}
			RepeatUpdateMatchFinalRank(true);

			MatchInfo info = GameDataManager.getInstance().MatchInfo;
			// Restart is offered only when startModel is 2 and the host is the user named in
			// MatchInfo, the same rule that governs the start button in ShowMatchInfo.
			if (info.startModel == 2 && info.userId == MatchJudge.getInstance().HostPlayer.user.userId)
			{
				gameResultDialog.restartBtn.gameObject.SetActive(true);
			}
			else
			{
				gameResultDialog.restartBtn.gameObject.SetActive(false);
			}
		}

		private void MutliPlayerOnlineMatch_MatchJudeEvent(object sender, MatchJudeEventArgs e)
		{
			Debug.Log("Action: "+e.Action);

			// An exception from any case is caught and only its stack trace is logged, so it never
			// propagates to the code that raised the event.
			try
			{
				switch (e.Action)
				{
					case MatchJudeAction.UpdatePlayerParkRecords:
						PlayerRecords = e.Records;
						if (gameResultDialog.gameObject.activeInHierarchy)
						{
							gameResultDialog.fillRank(PlayerRecords, true);
						}
						break;
					case MatchJudeAction.Inited:
						// Skipped when the rank control or racer list is null; InitMatchUI still
						// runs either way.
						if (topRankCtrl != null && MatchJudge.Instance.RacerList != null)
						{
							topRankCtrl.UpdateRank(MatchJudge.getInstance().RacerList);
						}
						InitMatchUI();
						break;
					case MatchJudeAction.UpdateParkWeekRank:
						topRankCtrl.UpdateParkWeekRank(MatchJudge.getInstance().HostPlayer.RankList);
						break;
					case MatchJudeAction.PlayerMatchFinished:
						// Only the main player's own finish opens the dashboard; players are
						// matched by userId.
						if (MatchJudge.Instance.MainPlayer.user.userId == e.Player.user.userId)
						{
							ShowPlayerDashboard();
						}
						break;
					case MatchJudeAction.MatchFinished:
						ShowPlayerDashboard();
						break;
					case MatchJudeAction.Start:
						startTimer.gameObject.SetActive(true);
						MatchTimeRemind.gameObject.SetActive(false);
						StartCoroutine(MatchJudge.getInstance().StartMatchCounter());
						break;
					// NetworkState and RestartGame are accepted but change nothing here.
					case MatchJudeAction.NetworkState:
						break;
					case MatchJudeAction.RestartGame:
						break;
				}
			}
			catch (Exception e1)
			{
				Debug.Log(e1.StackTrace);
			}
		}
		#endregion
		public void ShowMatchInfo()
		{
			MatchInfo matchInfo = GameDataManager.getInstance().MatchInfo;

			// gameStatus is compared with the integer value of EMatchState. Started shows the
			// running timer, and Init shows the waiting text and countdown. Any other status
			// leaves the UI as InitMatchUI set it, start button included.
			if (matchInfo.gameStatus == (int)EMatchState.Started)
			{
				startGameBtn.gameObject.SetActive(false);
				startTimer.gameObject.SetActive(true);
				MatchTimeRemind.gameObject.SetActive(false);
				StartCoroutine(MatchJudge.getInstance().StartMatchCounter());
			}
			else if (matchInfo.gameStatus == (int)EMatchState.Init)
			{
				startTimer.gameObject.SetActive(false);
				MatchTimeRemind.gameObject.SetActive(true);

				// A start button can appear only under startModel 2, and only for the user whose
				// userId matches MatchInfo.userId.
				if (matchInfo.startModel == 2)
				{
					if (matchInfo.userId == MatchJudge.getInstance().HostPlayer.user.userId)
					{
						startGameBtn.gameObject.SetActive(true);
					}
					else
					{
						startGameBtn.gameObject.SetActive(false);
					}
				}
				else
				{
					startGameBtn.gameObject.SetActive(false);
				}

				RepeatRefreshMatchTime(true);
			}
		}

		void RepeatRefreshMatchTime(bool start)
		{
			if (start)
			{
				// Cancelling first keeps one schedule even if ShowMatchInfo runs several times.
				CancelInvoke("UpdateMatchTime");
				InvokeRepeating("UpdateMatchTime", 0, 1);
			}
			else
			{
				CancelInvoke("UpdateMatchTime");
			}
		}

		void UpdateMatchTime()
		{
			// The text is refreshed only while the match is in Init; the Start paths hide the
			// reminder afterwards.
			if (MatchJudge.getInstance().MatchState == EMatchState.Init)
			{
				if (GameDataManager.getInstance().MatchInfo.startModel == 1)
				{
					// FixedSeconds is added to local time as milliseconds before the remaining
					// time to MatchTime is computed.
					DateTime now = DateTime.Now.AddMilliseconds(GameDataManager.getInstance().FixedSeconds);
					TimeSpan span = GameDataManager.getInstance().MatchTime - now;
					int second = span.Seconds;
					int minute = span.Minutes;

					if (span < TimeSpan.Zero)
					{
						matchTimeText.text = "等待开始比赛中...";
					}
					else
					{
						// Example: 1 h 5 min 9 s left formats as 01:05:09 after the prefix. Once
						// MatchTime has passed, the span is negative and the waiting text shows
						// instead.
						matchTimeText.text = string.Format("距离比赛开始 {0:00}:{1:00}:{2:00}", span.Hours, minute, second);
					}
				}
				else
				{
					matchTimeText.text = "等待开始比赛中...";
				}
			}
		}

		void RepeatUpdateMatchFinalRank(bool start)
		{
			if (start)
			{
				CancelInvoke("UpdateMatchFinalRank");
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
				CancelInvoke("UpdateRealtimeRank");
				InvokeRepeating("UpdateRealtimeRank", 0, 1);
			}
			else
			{
				CancelInvoke("UpdateRealtimeRank");
			}
		}

		/// <summary>
		/// Resets the waiting screen. Each step is logged so a failure can be located, and an
		/// exception skips the remaining steps after logging only its stack trace.
		/// </summary>
		protected void InitMatchUI()
		{
			try
			{
				Debug.Log("++++++++++++++++ step1");
				matchTimeText.text = "等待开始比赛中...";
				Debug.Log("++++++++++++++++ step2");
				MatchTimeRemind.gameObject.SetActive(true);
				Debug.Log("++++++++++++++++ step3");
				startGameBtn.gameObject.SetActive(true);
				Debug.Log("++++++++++++++++ step4");
				startTimer.gameObject.SetActive(false);
				Debug.Log("++++++++++++++++ step5");
				// Re-enabled because ShowPlayerDashboard hides it once the match has finished.
				gameResultDialog.cancelBtn.gameObject.SetActive(true);
				Debug.Log("++++++++++++++++ step6");
				topRankCtrl.showType = 2;

				Debug.Log("++++++++++++++++ step7");
				RepeatUpdateMatchRealtimeRank(true);
				Debug.Log("++++++++++++++++ step8");
				// Runs last so it can hide the start button shown above when the status or
				// startModel calls for that.
				ShowMatchInfo();
				Debug.Log("++++++++++++++++ step9");
			}
			catch (Exception e)
			{
				Debug.Log("stack: "+e.StackTrace);
			}
		}

        void UpdateMatchFinalRank()
		{
            // Sorts MatchJudge's shared RacingPlayerList in place, largest distance first. Ties
            // compare equal and may reorder between refreshes.
            MatchJudge.Instance.RacingPlayerList.Sort(delegate (GamePlayer a, GamePlayer b)
            {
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
            // Finishers come first in finish order, then racers; for example, finisher A with
            // racers at 300 and 200 gives A, the 300 player, then the 200 player.
            _finalRankList.AddRange(MatchJudge.Instance.FinishedPlayerList);
            _finalRankList.AddRange(MatchJudge.Instance.RacingPlayerList);
			gameResultDialog.UpdateRank(_finalRankList);

			// Before the finish, the realtime refresh fills the rank control; after it, this
			// method does.
			if (MatchJudge.Instance.MatchState == EMatchState.Finished)
			{
				topRankCtrl.UpdateRank(_finalRankList);
			}
		}

        void UpdateRealtimeRank()
        {
            MatchJudge.Instance.RacingPlayerList.Sort(delegate (GamePlayer a, GamePlayer b)
            {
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
        /// Unlike ShowPlayerDashboard, this does a single final rank update and starts no timer.
        /// Restart is offered whenever the match has finished, regardless of startModel.
        /// </summary>
        protected void ShowMatchResult()
		{
			gameResultDialog.gameObject.SetActive(true);
			gameResultDialog.fillGameResult(MatchJudge.getInstance().MainPlayer);
			UpdateMatchFinalRank();

			if (MatchJudge.getInstance().MatchState == EMatchState.Finished)
			{
				gameResultDialog.restartBtn.gameObject.SetActive(true);
			}
			else
			{
				gameResultDialog.restartBtn.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Maps a server status to a message: -1 already started, -2 already ended, -3 formally
		/// started, -4 full, -20 initialisation failed and must be reopened. Every other value,
		/// including 0, yields the network-failure text.
		/// </summary>
		public string NetworkErrHandler(int status)
		{
			if (status == -1)
			{
				return "比赛已经开始";
			}
			else if (status == -2)
			{
				return "比赛已经结束";
			}
			else if (status == -3)
			{
				return "比赛已经正式开始";
			}
			else if (status == -4)
			{
				return "比赛人数已满";
			}
			else if (status == -20)
			{
				return "初始化失败，请重新打开";
			}
			else
			{
				return "网络连接失败";
			}
		}
	}
}
