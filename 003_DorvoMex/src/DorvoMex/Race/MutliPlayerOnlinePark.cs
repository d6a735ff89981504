/*
 * Drives the UI of an online park ride, where the rank panel shows this week's ranking instead of
 * live positions. It subscribes to MatchJudge events in Awake. When Inited arrives, it starts the
 * counter coroutine and requests the week rank at once, then asks the host again every 60 seconds.
 * The result dialog lists the host's history records: opening it sends a request, and the list is
 * filled when an UpdatePlayerParkRecords event arrives while it is open.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using EvdeDor.Entites;
using DorvoMex.Player;

namespace DorvoMex.Race
{
	//多人赛
	public class MutliPlayerOnlinePark : MonoBehaviour 
	{
		private TopRankControl2 topRankCtrl;
		private GameResultDialog gameResultDialog;
		private HeadDashboard dashboard;
		private List<FinalRankUser> PlayerRecords;
		private RectTransform startTimer;
		private RectTransform MatchTimeRemind;
		private Button startGameBtn;
		private Text matchTimeText;

		MatchManager matchManager;

		void Awake()
		{
			matchManager = GetComponent<MatchManager>();
			gameResultDialog = matchManager.gameResultDialog;
			startTimer = matchManager.startTimer;
			// This mode has no restart or start button; both are hidden once here and never shown
			// by this class.
			gameResultDialog.restartBtn.gameObject.SetActive(false);
			gameResultDialog.cancelBtn.onClick.AddListener(() => {
				gameResultDialog.gameObject.SetActive(false);
			});
			
			topRankCtrl = matchManager.topRankCtrl;
			startGameBtn = matchManager.startGameBtn;
			startGameBtn.gameObject.SetActive(false);

			startTimer = matchManager.startTimer;
			MatchTimeRemind = matchManager.MatchTimeRemind;
			MatchTimeRemind.gameObject.SetActive(false);
			matchTimeText = MatchTimeRemind.GetComponent<Text>();

			dashboard = matchManager.dashboard;

			matchManager.RankListTitleText.text = "本周排名";

			// Subscribed in Awake, earlier than the other race modes do it, so an Inited event
			// raised before Start is still handled.
			MatchJudge.getInstance().MatchJudeEvent+=MutliPlayerOnlinePark_MatchJudeEvent;
			Debug.Log("MutliPlayerOnlinePark Awake");
		}

		void Start()
		{
			startTimer.gameObject.SetActive(true);
			topRankCtrl.showType = 1;
			dashboard.exitBtn.onClick.AddListener (() => {
				ShowPlayerDashboard();
			});

			// The first request comes after 60 seconds, then one every 60; the Inited event covers
			// the initial request.
			RepeatParkWeekRank(true);

		}

		void OnDestroy()
		{
			RepeatParkWeekRank(false);
			MatchJudge.getInstance().MatchJudeEvent-=MutliPlayerOnlinePark_MatchJudeEvent;

			topRankCtrl = null;
			gameResultDialog = null;
			dashboard = null;
			MatchTimeRemind = null;
			startGameBtn = null;
			matchTimeText = null;
			startTimer = null;

			matchManager = null;

			Resources.UnloadUnusedAssets();
			Debug.Log("MutliPlayerOnlinePark Destroy");
		}

		private void MutliPlayerOnlinePark_MatchJudeEvent (object sender, MatchJudeEventArgs e)
		{
			switch (e.Action) {
				case MatchJudeAction.UpdatePlayerParkRecords:
				PlayerRecords = e.Records;
					if (gameResultDialog.gameObject.activeInHierarchy)
					{
						gameResultDialog.fillRank(PlayerRecords, true);
					}
					break;
				case MatchJudeAction.Inited:
					Debug.Log("MatchJudeAction.Inited");
					// Requests the week rank immediately instead of waiting for the first
					// 60-second tick.
					RequestParkWeekRank();
					StartCoroutine(MatchJudge.getInstance().StartMatchCounter());
					break;
				case MatchJudeAction.UpdateParkWeekRank:
					topRankCtrl.UpdateParkWeekRank(MatchJudge.getInstance().HostPlayer.RankList);
					break;
				case MatchJudeAction.PlayerMatchFinished:
					if(MatchJudge.Instance.MainPlayer.user.userId == e.Player.user.userId)
					{
						ShowPlayerDashboard();
					}
					break;
				case MatchJudeAction.MatchFinished:
					ShowPlayerDashboard();
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Every frame while the dialog is open, with no match-state check, the main player's
		/// result is refilled.
		/// </summary>
		void Update () {
			if(gameResultDialog.gameObject.activeInHierarchy)
			{
				gameResultDialog.fillGameResult(MatchJudge.getInstance().MainPlayer);
			}
		}

        void UpdateGameResultDialogRank()
		{
			
		}

        void UpdateRealtimeRank()
        {
			
		}

		void UpdateWeekRank ()
		{
			if(MatchJudge.getInstance().HostPlayer != null)
			{
				topRankCtrl.UpdateParkWeekRank (MatchJudge.getInstance().HostPlayer.RankList);
			}
		}

		void  RequestParkWeekRank()
		{
			// With no host there is nothing to ask. Observers request through ObViewPlayer,
			// everyone else through NetworkPlayer.
			GamePlayer me = MatchJudge.getInstance().HostPlayer;
			if(me == null)
				return;

			if(me.RoleType == RoleType.Observer)
			{
				me.transform.GetComponent<ObViewPlayer>().ParkWeekRank();
			}
			else
			{
				me.transform.GetComponent<DorvoMex.Player.NetworkPlayer>().ParkWeekRank();
			}
		}

		void RepeatParkWeekRank(bool start)
		{
			if(start)
			{
				// InvokeRepeating looks the method up by name, so renaming RequestParkWeekRank
				// silently stops the updates.
				InvokeRepeating("RequestParkWeekRank", 60, 60);
			}
			else
			{
				CancelInvoke("RequestParkWeekRank");
			}
		}

		/// <summary>
		/// 打开个人成绩结果集对话框
		/// </summary>
		protected void ShowPlayerDashboard()
		{
			gameResultDialog.gameObject.SetActive(true);
			gameResultDialog.listTitleText.text = "历史成绩";
			// The dialog's list is filled when an UpdatePlayerParkRecords event arrives while it
			// is open.
			MatchJudge.getInstance().HostPlayer.transform.GetComponent<DorvoMex.Player.NetworkPlayer>().PlayerParkRecords();
		}
	}
}
