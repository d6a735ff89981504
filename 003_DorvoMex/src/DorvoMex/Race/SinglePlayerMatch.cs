/*
 * Drives the single-player race screen. Awake takes its UI references from the MatchManager on the
 * same GameObject, sets which timer and button widgets start visible, starts the shared MatchJudge
 * countdown coroutine and subscribes to MatchJudge events. When the top player finishes and the
 * host is not an observer, the result dialog opens. While that dialog is active, Update refills it
 * every frame. OnDestroy removes the subscription so the long-lived judge keeps no reference to
 * this destroyed component.
 */
using System;
using UnityEngine;
using EvdeDor.Entites;
using DG.Tweening;
using UnityEngine.UI;

namespace DorvoMex.Race
{
    public class SinglePlayerMatch : MonoBehaviour
    {
 
        private bool showMatchTime = true;

        private TopRankControl2 topRankCtrl;
        private GameResultDialog gameResultDialog;
        private MatchManager matchManager;

        private RectTransform startTimer;
        private RectTransform MatchTimeRemind;
        private Button startGameBtn;
        private Text matchTimeText;

        private HeadDashboard dashboard;

        // Use this for initialization
        void Awake()
        {
            // MatchManager must sit on the same GameObject, or the next line throws because every
            // later reference is read from it.
            matchManager = this.GetComponent<MatchManager>();
            gameResultDialog = matchManager.gameResultDialog;
            // Cancel only hides the dialog, so Update stops refilling it once it is no longer
            // active in the hierarchy.
            gameResultDialog.cancelBtn.onClick.AddListener(() => { gameResultDialog.gameObject.SetActive(false); });

            dashboard = matchManager.dashboard;
            dashboard.exitBtn.onClick.AddListener(delegate () { ShowPlayerDashboard(); });

            startTimer = matchManager.startTimer;
            MatchTimeRemind = matchManager.MatchTimeRemind;
            startGameBtn = matchManager.startGameBtn;
            topRankCtrl = matchManager.topRankCtrl;

            startTimer.gameObject.SetActive(true);
            MatchTimeRemind.gameObject.SetActive(false);
            startGameBtn.gameObject.SetActive(false);

            // The countdown runs as a coroutine owned by this component, so it stops if this
            // component is destroyed or disabled.
            StartCoroutine(MatchJudge.getInstance().StartMatchCounter());

            // Subscribes to the shared MatchJudge event; OnDestroy unsubscribes.
            MatchJudge.Instance.MatchJudeEvent += Instance_MatchJudeEvent;

            matchManager.RankListTitleText.text = "实时数据";
        }

        private void Instance_MatchJudeEvent(object sender, MatchJudeEventArgs e)
        {
            switch (e.Action)
            {
                case MatchJudeAction.PlayerMatchFinished:
                    // Only a finish by the player flagged IsTop opens the dialog; finishes by
                    // other racers are ignored here.
                    if (e.Player.IsTop)
                    {
                        if (!MatchJudge.Instance.HostPlayer.IsObserver)
                        {
                            Debug.Log("++++++++++++++++ show match result: " + MatchJudge.Instance.HostPlayer.IsObserver);
                            this.ShowPlayerDashboard();
                        }
                    }
                    break;
            }
        }

        void Start()
        {
            // Start runs after every Awake, so the rank panel and its title stay hidden even
            // though Awake set the title text.
            topRankCtrl.gameObject.SetActive(false);
            matchManager.RankListTitleText.gameObject.SetActive(false);
            topRankCtrl.showType = 2;
        }

        // Update is called once per frame
        void Update()
        {
            if (gameResultDialog.gameObject.activeInHierarchy)
            {
                // This refills from HostPlayer each frame, so the MainPlayer data written by
                // ShowPlayerDashboard holds only until the next Update.
                gameResultDialog.fillGameResult(MatchJudge.getInstance().HostPlayer);
            }
        }

        void OnDestroy()
        {
            MatchJudge.Instance.MatchJudeEvent -= Instance_MatchJudeEvent;
            topRankCtrl = null;
            gameResultDialog = null;
            matchManager = null;
            startTimer = null;
            MatchTimeRemind = null;
            startGameBtn = null;
            matchTimeText = null;
            dashboard = null;
            Debug.Log("SinglePlayerMatch onDestroy");
        }
        #region 赛事排名更新

        private void UpdateGameResultDialogRank()
        {

        }
        private void UpdateRealtimeRank()
        {

        }

        /// <summary>
        /// 周排行榜
        /// </summary>
        private void UpdateWeekRank()
        {

        }


        /// <summary>
        /// 显示用户表现数据
        /// </summary>
        protected void ShowPlayerDashboard()
        {
            gameResultDialog.gameObject.SetActive(true);
            gameResultDialog.listTitleText.text = "排名";
            gameResultDialog.rankController.showType = 1;
            gameResultDialog.fillGameResult(MatchJudge.getInstance().MainPlayer);

            // The restart button appears only after the match has finished; during the race the
            // dialog shows live data without it.
            if (MatchJudge.getInstance().MatchState == EMatchState.Finished)//判断在赛事还是赛后数据
            {
                gameResultDialog.restartBtn.gameObject.SetActive(true);
            }
            else
            {
                gameResultDialog.restartBtn.gameObject.SetActive(false);
            }
        }
        #endregion

        /// <summary>
        /// 更新赛后排名
        /// </summary>
        private void UpdateMatchFinalRank()
        {
            // The comparison sorts RacerList in place in ascending distance, so distances 5 and 3
            // end up as 3 then 5.
            MatchJudge.getInstance().RacerList.Sort(delegate (GamePlayer a, GamePlayer b)
            {
                if (a.distance > b.distance) return 1;
                else if (a.distance == b.distance) return 0;
                else return -1;
            });
            gameResultDialog.UpdateRank(MatchJudge.getInstance().RacerList);
            topRankCtrl.UpdateRank(MatchJudge.getInstance().RacerList);
        }


        /// <summary>
        /// 开启赛后调用方法
        /// </summary>
        /// <param name="start"></param>
        private void RepeatUpdateMatchFinalRank(bool start)
        {
            if (start)
            {
                // InvokeRepeating finds the method by its string name, so renaming
                // UpdateMatchFinalRank would stop the repeat without a compile error. The first
                // call is immediate, then one call follows every second.
                this.InvokeRepeating("UpdateMatchFinalRank", 0.0F, 1.0F);
            }
            else
            {
                this.CancelInvoke("UpdateMatchFinalRank");
            }
        }

    }
}
