/*
 * Shows one player's race summary: name, rank, time, distance, the max and average of speed,
 * cadence, power and heart rate, and four line charts. Awake caches the Text, Button, rank-list
 * and chart components from the serialized transforms, and gives each chart one fresh series, so
 * it must run before any fill call. fillGameResult stores the player, and FixedUpdate then re-runs
 * it about once a second while that player's match state is Started. fillRank, UpdateRank and
 * ShowWeekRank write the rank line and feed the TopRankControl list. fillRank and UpdateRank read
 * the stored player, so fillGameResult must be called first.
 */
using EvdeDor.Entites;
using System.Collections.Generic;
using DorvoMex.Race;
using UnityEngine;
using UnityEngine.UI;

public class GameResultDialog : MonoBehaviour {
    [SerializeField]
    private Transform usernameTransform;

    [SerializeField]
    private Transform rankTransform;

    [SerializeField]
    private Transform distanceTransform;

    [SerializeField]
    private Transform raceTimeTransform;

    [SerializeField]
    private Transform maxSpeedTransform;

    [SerializeField]
    private Transform avgSpeedTransform;

    [SerializeField]
    private Transform maxCadTransform;

    [SerializeField]
    private Transform avgCadTransform;

    [SerializeField]
    private Transform maxPowerTransform;

    [SerializeField]
    private Transform avgPowerTransform;

    [SerializeField]
    private Transform maxHeartRatingTransform;

    [SerializeField]
    private Transform avgHeartRatingTransform;

    [SerializeField]
    private Transform exitBtnTransform;

    [SerializeField]
    private Transform restartGameTransform;

    [SerializeField]
    private Transform rankListTransform;

    [SerializeField]
    private Transform speedChartTransform;

    [SerializeField]
    private Transform cadChartTransform;

    [SerializeField]
    private Transform powerChartTransform;

    [SerializeField]
    private Transform heartChartTransform;

    [SerializeField]
    private Transform cancelTransform;

    [SerializeField]
    private Transform titleTransform;

    [SerializeField]
    private Transform listTitleTransform;

    /// <summary>
    /// The Text fields are resolved once in Awake from the serialized transforms and are written by
    /// the fill methods on every refresh.
    /// </summary>
    private Text usernameText;

    private Text rankText;

    private Text raceTimeText;

    private Text distanceText;

    private Text maxSpeedText;

    private Text avgSpeedText;

    private Text maxCadText;

    private Text avgCadText;

    private Text maxPowerText;

    private Text avgPowerText;

    private Text maxHeartText;

    private Text avgHeartText;

    [HideInInspector]
    public TopRankControl rankController;

    /// <summary>
    /// Set only by fillGameResult. Until then FixedUpdate does no periodic refresh, and fillRank
    /// and UpdateRank cannot match a user.
    /// </summary>
    private GamePlayer cPlayer;

    private WMG_Axis_Graph speedGraph;

    //曲线
    private WMG_Axis_Graph cadGraph;

    //曲线
    private WMG_Axis_Graph powerGraph;

    //曲线
    private WMG_Axis_Graph heartGraph;

    //曲线
    private WMG_Series speedSeries;

    //曲线
    private WMG_Series cadSeries;

    //曲线
    private WMG_Series powerSeries;

    //曲线
    private WMG_Series heartSeries;

    public Button cancelBtn;
    public Button restartBtn;
    public Button exitBtn;

    [HideInInspector]
    public Text titleText;

    [HideInInspector]
    public Text listTitleText;

    void Start() {
    }

    /// <summary>
    /// Releases cached references and calls deleteSeries on each chart so it does not keep the
    /// series added in Awake.
    /// </summary>
    void OnDestroy() {
        usernameText = null;
        rankText = null;
        raceTimeText = null;
        distanceText = null;
        maxSpeedText = null;
        avgSpeedText = null;
        maxCadText = null;
        avgCadText = null;
        maxPowerText = null;
        avgPowerText = null;
        maxHeartText = null;
        avgHeartText = null;
        titleText = null;
        listTitleText = null;

        cancelBtn = null;
        restartBtn = null;
        exitBtn = null;
        rankController = null;

        // The graphs are assigned in Awake, so this relies on Awake having run for this object.
        speedGraph.deleteSeries();
        speedGraph = null;
        speedSeries = null;

        cadGraph.deleteSeries();
        cadGraph = null;
        cadSeries = null;

        powerGraph.deleteSeries();
        powerGraph = null;
        powerSeries = null;

        heartGraph.deleteSeries();
        heartGraph = null;
        heartSeries = null;
        usernameText = null;
        rankText = null;
    }

    /// <summary>
    /// Caches the components and builds the four charts. Each chart is cleared, gets one series
    /// with hidden points and no area shading, and has its "Background" child turned off.
    /// </summary>
    void Awake() {
        // Forces the dialog's RectTransform to a fixed 1669 x 955 size, whatever the prefab had.
        gameObject.GetComponent<RectTransform>().sizeDelta = new Vector2(1669, 955);
        usernameText = usernameTransform.GetComponent<Text>();
        rankText = rankTransform.GetComponent<Text>();
        // The race time and distance labels sit on the first child of their transforms, unlike the
        // other value labels, which are on the transform itself.
        raceTimeText = raceTimeTransform.GetChild(0).GetComponent<Text>();
        distanceText = distanceTransform.GetChild(0).GetComponent<Text>();
        maxSpeedText = maxSpeedTransform.GetComponent<Text>();
        avgSpeedText = avgSpeedTransform.GetComponent<Text>();
        maxCadText = maxCadTransform.GetComponent<Text>();
        avgCadText = avgCadTransform.GetComponent<Text>();
        maxPowerText = maxPowerTransform.GetComponent<Text>();
        avgPowerText = avgPowerTransform.GetComponent<Text>();
        maxHeartText = maxHeartRatingTransform.GetComponent<Text>();
        avgHeartText = avgHeartRatingTransform.GetComponent<Text>();

        titleText = titleTransform.GetComponent<Text>();
        listTitleText = listTitleTransform.GetComponent<Text>();

        cancelBtn = cancelTransform.GetComponent<Button>();
        restartBtn = restartGameTransform.GetComponent<Button>();
        exitBtn = exitBtnTransform.GetComponent<Button>();
        rankController = rankListTransform.GetComponent<TopRankControl>();

        speedGraph = speedChartTransform.GetComponent<WMG_Axis_Graph>();
        // Removes any series already on the graph before adding one, so speedSeries is the graph's
        // only series.
        speedGraph.deleteSeries();
        speedSeries = speedGraph.addSeries();
        speedSeries.hidePoints = true;
        speedSeries.lineColor = new Color(50.0f / 255.0f, 199.0f / 255.0f, 229.0f / 255.0f);
        speedSeries.areaShadingType = WMG_Series.areaShadingTypes.None;
        speedSeries.areaShadingColor = new Color(50.0f / 255.0f, 199.0f / 255.0f, 229.0f / 255.0f);
        // Find throws if no child is named "Background", because .gameObject is read straight from
        // the result.
        GameObject background = speedChartTransform.Find("Background").gameObject;
        background.SetActive(false);

        cadGraph = cadChartTransform.GetComponent<WMG_Axis_Graph>();
        cadGraph.deleteSeries();
        cadSeries = cadGraph.addSeries();
        cadSeries.hidePoints = true;
        cadSeries.lineColor = new Color(201f / 255f, 174f / 255f, 1f);
        cadSeries.areaShadingType = WMG_Series.areaShadingTypes.None;
        cadSeries.areaShadingColor = new Color(201.0f / 255.0f, 174.0f / 255.0f, 1.0f);
        background = cadChartTransform.Find("Background").gameObject;
        background.SetActive(false);

        powerGraph = powerChartTransform.GetComponent<WMG_Axis_Graph>();
        powerGraph.deleteSeries();
        powerSeries = powerGraph.addSeries();
        powerSeries.hidePoints = true;
        powerSeries.areaShadingType = WMG_Series.areaShadingTypes.None;
        powerSeries.areaShadingColor = new Color(38.0f / 255.0f, 130.0f / 255.0f, 253.0f / 255.0f);
        background = powerChartTransform.Find("Background").gameObject;
        background.SetActive(false);

        heartGraph = heartChartTransform.GetComponent<WMG_Axis_Graph>();
        heartGraph.deleteSeries();
        heartSeries = heartGraph.addSeries();
        heartSeries.hidePoints = true;
        heartSeries.areaShadingType = WMG_Series.areaShadingTypes.None;
        heartSeries.areaShadingColor = new Color(233.0f / 255.0f, 85.0f / 255.0f, 109.0f / 255.0f);
        background = heartChartTransform.Find("Background").gameObject;
        background.SetActive(false);

        // Placeholders stay until fillGameResult or one of the rank methods overwrites them.
        usernameText.text = "N/A";
        rankText.text = "N/A";
    }

    /// <summary>
    /// Refreshes the stats on a timer and sets the title from the global match state on every
    /// physics tick.
    /// </summary>
    void FixedUpdate() {
        if (cPlayer != null) {
            // Inside FixedUpdate, Time.deltaTime returns the fixed step, so this adds up simulated
            // time. Once it passes 1 s it resets to zero, which gives roughly one refresh per
            // second.
            updatedTime += Time.deltaTime;
            if (updatedTime > 1.0f) {
                updatedTime = 0.0f;

                if (cPlayer.MatchState == EMatchState.Started) {
                    fillGameResult(cPlayer);
                }
            }
        }
        // The title is rewritten every tick: one string once MatchJudge reports Finished, another
        // for any other state.
        if (MatchJudge.getInstance().MatchState == EMatchState.Finished) {
            titleText.text = "比赛结束";
        } else {
            titleText.text = "比赛数据";
        }
    }

    /// <summary>
    /// Seconds accumulated toward the next periodic refresh in FixedUpdate.
    /// </summary>
    private float updatedTime = 0.0f;

    /// <summary>
    /// Writes every label and rebuilds all four chart series from the player's record lists. A null
    /// player changes nothing and keeps the previous cPlayer.
    /// </summary>
    public void fillGameResult(GamePlayer player) {
        if (player == null) {
            return;
        }
        cPlayer = player;
        usernameText.text = player.user.nickname;
        // Splits raceTime in seconds into whole minutes and seconds, dropping fractions. For
        // example 125.7 gives m = 2, s = 5 and "02:05 tm".
        int m = (int)(player.raceTime / 60.0f);
        int s = (int)(player.raceTime % 60.0f);
        raceTimeText.text = string.Format("{0:00}:{1:00} tm", m, s);
        // Distance is in metres and is shown in km with two decimals. For example 12340 shows as
        // "12.34 km".
        distanceText.text = string.Format("{0:0.00} km", player.distance / 1000.0f);

        maxSpeedText.text = string.Format("{0:0}", player.maxSpeed);
        maxCadText.text = string.Format("{0}", player.maxCad);
        maxPowerText.text = string.Format("{0}", player.maxPower);
        maxHeartText.text = string.Format("{0}", player.maxHeart);

        // With no race time yet, all four averages show "0" instead of being computed.
        if (player.raceTime > 0) {
            // Each average is the running sum divided by the number of recorded samples. A zero
            // sum short-circuits to 0 without dividing.
            avgSpeedText.text = string.Format("{0:0}", (player.speedCount == 0) ? 0 : player.speedCount / player.speedRecords.Count);
            avgCadText.text = string.Format("{0:0}", (player.cadCount == 0) ? 0 : player.cadCount / player.cadRecords.Count);
            avgPowerText.text = string.Format("{0:0}", (player.powerCount == 0) ? 0 : player.powerCount / player.powerRecords.Count);
            avgHeartText.text = string.Format("{0:0}", (player.heartCount == 0) ? 0 : player.heartCount / player.heartRatingRecords.Count);
        } else {
            avgSpeedText.text = "0";
            avgCadText.text = "0";
            avgPowerText.text = "0";
            avgHeartText.text = "0";
        }

        // Each chart gets a new point list each time, and SetList replaces the series' previous
        // points.
        List<Vector2> speedPointValues = new List<Vector2>();
        computeSeriesData(player.speedRecords, speedPointValues);
        speedSeries.pointValues.SetList(speedPointValues);

        List<Vector2> cadPointValues = new List<Vector2>();
        computeSeriesData(player.cadRecords, cadPointValues);
        cadSeries.pointValues.SetList(cadPointValues);

        List<Vector2> powerPointValues = new List<Vector2>();
        // Power uses the int variant, which scales by 100 instead of 10.
        computeSeriesData2(player.powerRecords, powerPointValues);
        powerSeries.pointValues.SetList(powerPointValues);

        List<Vector2> heartPointValues = new List<Vector2>();
        // Heart rate uses the int variant with a divide by 10.
        computeSeriesData3(player.heartRatingRecords, heartPointValues);
        heartSeries.pointValues.SetList(heartPointValues);
    }

    /// <summary>
    /// Rebuilds the rank list from scratch. loopTime picks showType 2 and otherwise 1. The dialog's
    /// own rank line is updated only when loopTime is false.
    /// </summary>
    public void fillRank(List<FinalRankUser> list, bool loopTime) {
        rankController.removeAllObj();
        if (loopTime) {
            rankController.showType = 2;
        } else {
            rankController.showType = 1;
        }

        int i = 0;
        for (i = 0; i < list.Count; i++) {
            FinalRankUser user = list[i];
            rankController.addItem(user, i);
            // Rank is the 1-based list position of the entry whose userId matches the stored
            // player. This needs cPlayer to be set.
            if (user.userId == cPlayer.user.userId && !loopTime) {
                rankText.text = string.Format("No.{0}", (i + 1));
            }
        }
    }

    /// <summary>
    /// 0 means no weekly rank and shows N/A. Otherwise the rank is shown in red through Unity
    /// rich-text color tags.
    /// </summary>
    public void ShowWeekRank(int rank) {
        if (rank == 0) {
            rankText.text = "本周排名：<color=red>N/A</color>";
        } else {
            rankText.text = string.Format("本周排名：<color=red>No.{0}</color>", rank);
        }
    }

    public void show() {
    }

    public void hide() {

    }

    /// <summary>
    /// Downsamples float records to about 100 chart points: each point is the mean of one block of
    /// consecutive records, divided by 10. The x value is the block index.
    /// </summary>
    private void computeSeriesData(System.Collections.ArrayList records, List<Vector2> pointValues) {
        if (records.Count == 0) {
            return;
        }

        // Block size is ceil(count / 100). With 250 records the block size is 3, which gives 83
        // points; record 249 is left out because only whole blocks are used.
        int interval = Mathf.CeilToInt(records.Count / 100.0f);
        if (interval == 0) {
            return;
        }

        // Integer division keeps only full blocks, so any trailing records fewer than one block
        // are skipped.
        int listCount = records.Count / interval;
        for (int i = 0; i < listCount; i++) {
            float val = 0;
            for (int j = i * interval; j < (i + 1) * interval; j++) {
                val += (float)records[j];
            }
            // Mean of the block, then scaled down by 10. For example, three samples summing to 600
            // give y = 20.
            pointValues.Add(new Vector2(i, val / interval / 10.0f));
        }
    }

    /// <summary>
    /// Same blocking as computeSeriesData, but it reads int records and scales by 100.
    /// </summary>
    private void computeSeriesData2(System.Collections.ArrayList records, List<Vector2> pointValues) {
        if (records.Count == 0) {
            return;
        }

        int interval = Mathf.CeilToInt(records.Count / 100.0f);
        if (interval == 0) {
            return;
        }

        int listCount = records.Count / interval;
        for (int i = 0; i < listCount; i++) {
            int val = 0;
            for (int j = i * interval; j < (i + 1) * interval; j++) {
                val += (int)records[j];
            }
            // val / interval is integer division before the float divide. A block sum of 10 over 3
            // samples gives 3, and then y = 0.03.
            pointValues.Add(new Vector2(i, val / interval / 100.0f));
        }
    }

    /// <summary>
    /// Same blocking as computeSeriesData2, but it scales by 10.
    /// </summary>
    private void computeSeriesData3(System.Collections.ArrayList records, List<Vector2> pointValues) {
        if (records.Count == 0) {
            return;
        }

        int interval = Mathf.CeilToInt(records.Count / 100.0f);
        if (interval == 0) {
            return;
        }

        int listCount = records.Count / interval;
        for (int i = 0; i < listCount; i++) {
            int val = 0;
            for (int j = i * interval; j < (i + 1) * interval; j++) {
                val += (int)records[j];
            }
            // Integer mean of the block, then divided by 10. Samples 150, 151, 152 give 453 / 3 =
            // 151 and y = 15.1.
            pointValues.Add(new Vector2(i, val / interval / 10.0f));
        }
    }


    /// <summary>
    /// Sets the stored player's rank from its position in the players list, then passes the list to
    /// the rank control.
    /// </summary>
    public void UpdateRank(List<GamePlayer> players) {
        // && binds tighter than ||. The rank line updates when matchType is 1 in any state, or
        // when matchType is 4 and the judge's state is not the enum default.
        if (MatchJudge.getInstance().MatchState != default(EMatchState) &&
            GameDataManager.getInstance().MatchInfo.matchType == 4 ||
            GameDataManager.getInstance().MatchInfo.matchType == 1) {

            int i = 0;
            for (i = 0; i < players.Count; i++) {
                GamePlayer player = players[i];
                if (player.user.userId == cPlayer.user.userId) {
                    rankText.text = string.Format("No.{0}", (i + 1));
                }
            }
        }
        // The rank list is updated whether or not the condition above held.
        rankController.UpdateRank(players);
    }

}
