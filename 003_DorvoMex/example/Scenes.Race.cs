/*
 * Finds the race bundle's file name on disk and registers scene 1 under it, then builds that scene
 * in code. The build covers the waypoints and altitude points from Road, four start points, a
 * ground box and camera, the canvas widgets MatchManager is wired to, its prefab factories and a
 * RaceReport. RaceReport shares the GameManager object and listens to MatchJudge's event while it
 * exists. From Update, it presses scheduled buttons and prints the race's progress to the console.
 */
using System;
using System.IO;
using System.Linq;
using DorvoMex.Race;
using RacingGameKit;
using UnityEngine;
using UnityEngine.UI;

namespace DorvoMex.Example
{
    // The race scene (1), named as the served bundle that holds it, so the launcher loads it by that name:
    // a 300 m point-to-point road over a 6 m hill, its waypoints, altitude points and start points, the
    // race UI and the prefabs MatchJudge spawns, all found by the names the scripts look for.
    public static partial class Scenes
    {
        /// <summary>The road's waypoints (also its altitude points), start first.</summary>
        public static readonly Vector3[] Road = { new Vector3(0, 0, 0), new Vector3(0, 0, 50), new Vector3(0, 3, 100),
            new Vector3(0, 6, 150), new Vector3(0, 3, 200), new Vector3(0, 0, 250), new Vector3(0, 0, 300) };

        static partial void RegisterRace()
        {
            // Takes the first file matching track*.pc.unity3d and names the scene by the text
            // before its first dot, so track2.pc.unity3d gives "track2". With no matching file,
            // indexing [0] throws.
            string bundle = Directory.GetFiles(Path.Combine(Folder, "www", "scenes"), "track*.pc.unity3d")[0];
            UnityHost.RegisterScene(1, Path.GetFileName(bundle).Split('.')[0], Race);
        }

        public static void Race()
        {
            var wayPoints = new GameObject("_WayPointManager").AddComponent<WayPointManager>();
            var altitude = new GameObject("AltitudePoints").AddComponent<AltitudePointManager>();
            for (int i = 0; i < Road.Length; i++)
            {
                Point<Transform>(wayPoints, i, Road[i]);
                // Each point's slope runs to the next point. The modulo wraps the last point back
                // to the first, (0,0,300) to (0,0,0): a rise of 0 over 300, so slope 0.
                Vector3 d = Road[(i + 1) % Road.Length] - Road[i];
                float run = new Vector2(d.x, d.z).magnitude;
                // Slope is rise over horizontal run: point 1 to 2 climbs 3 over 50, giving 0.06,
                // and point 3 to 4 gives -0.06. A zero run gives 0 instead of dividing by zero.
                Point<AltitudePoint>(altitude, i, Road[i]).Slope = run > 0 ? d.y / run : 0f;
            }
            var spawns = new GameObject("SpawnPoints").AddComponent<SpawnPointManager>();
            // Places four start points 1.2 apart, centred on x = 0: -1.8, -0.6, 0.6 and 1.8.
            for (int i = 0; i < 4; i++) Point<SpawnPointItem>(spawns, i, new Vector3(i * 1.2f - 1.8f, 0, 0));
            var ground = new GameObject("Road").AddComponent<BoxCollider>();
            // Centred at y = -0.5, the 20 by 1 by 20 box has its top face at y = 0, level with the
            // road's start, and spans x and z from -10 to 10.
            ground.transform.position = new Vector3(0, -0.5f, 0);
            ground.size = new Vector3(20, 1, 20);
            new GameObject("Main Camera").AddComponent<BikeCamera>();

            var canvas = Add<RectTransform>("Canvas");
            var manager = new GameObject("GameManager").AddComponent<MatchManager>();
            // The top ranking sits at TopRank/Scroll View/Viewport/Content and is laid out in a
            // grid of 300 by 79 cells.
            var topRank = Add<TopRankControl2>("Content", Add<RectTransform>("Viewport", Add<RectTransform>("Scroll View", Add<RectTransform>("TopRank", canvas))));
            topRank.gameObject.AddComponent<GridLayoutGroup>().cellSize = new Vector2(300, 79);
            // Rows of type TopRankItem2 also get a Text for their deviceTransform field.
            topRank.rankItemPrefab = UnityHost.Prefab(() => RankRow<TopRankItem2>("RankItem", "deviceTransform")).transform;
            Add<RankUserControl>("Content", Add<RectTransform>("Viewport", Add<RectTransform>("Scroll View", Add<RectTransform>("PlayerList", canvas))));
            // The bar is 600 by 60, with its pivot at the bottom-left corner.
            var bar = Add<Image>("进度", canvas).Rect();
            bar.sizeDelta = new Vector2(600, 60);
            bar.pivot = Vector2.zero;

            manager.dashboard = Add<HeadDashboard>("HeadDashboard", canvas);
            // Each name f fills the dashboard field f + "GO" with a Text named f.
            foreach (string f in new[] { "power", "heartRate", "cad", "speed", "altitude", "slope", "distance", "timer" })
                UnityHost.SetField(manager.dashboard, f + "GO", Add<Text>(f, manager.dashboard.transform).gameObject);
            // The button is named "exit". A DORVOMEX_CLICK entry such as "40:exit" presses it, and
            // that entry also schedules RaceReport's final report.
            UnityHost.SetField(manager.dashboard, "exitBtnGO", Add<Button>("exit", manager.dashboard.transform).gameObject);
            manager.topRankCtrl = topRank;
            manager.startTimer = Add<Text>("StartTimer", canvas).Rect();
            manager.MatchTimeRemind = Add<Text>("MatchTimeRemind", canvas).Rect();
            manager.startGameBtn = Add<Button>("StartGame", canvas);
            manager.RankListTitleText = Add<Text>("RankListTitle", canvas);
            manager.gameResultDialog = ResultDialog(canvas);

            // The two bike prefabs, "Bike" and "BikeBlue", are built the same way and differ only
            // in name.
            manager.Prefabs.Add(UnityHost.Prefab(() => Bike("Bike")));
            manager.Prefabs.Add(UnityHost.Prefab(() => Bike("BikeBlue")));
            manager.PlayerBeaconPrefab = UnityHost.Prefab(() => Add<Image>("Beacon").gameObject);
            manager.NearbyPlayerItemPrefab = UnityHost.Prefab(() =>
            {
                var row = Add<RankUserItem>("NearbyItem");
                row.gameObject.AddComponent<Button>();
                row.nameObject = Add<Text>("name", row.transform).transform;
                row.kmObject = Add<Text>("km", row.transform).transform;
                row.bgObject = Add<Image>("bg", row.transform).transform;
                return row.gameObject;
            });
            // Reuses the top ranking's row prefab object instead of building a second one.
            manager.RankItemPrefab = topRank.rankItemPrefab.gameObject;
            manager.DeviceViewPrefab = UnityHost.Prefab(() => new GameObject("DeviceView"));
            manager.ObPlayerPrefab = UnityHost.Prefab(() => new GameObject("Observer"));
            // RaceReport goes on the GameManager object, where its GetComponent<MatchManager>()
            // finds this manager.
            manager.gameObject.AddComponent<RaceReport>();
        }

        /// <summary>
        /// Puts a child named i + 1 (so i = 0 gives "1") under parent at the given position and
        /// returns its T.
        /// </summary>
        static T Point<T>(Component parent, int i, Vector3 position) where T : Component
        {
            var t = new GameObject((i + 1).ToString()).transform;
            t.SetParent(parent.transform);
            t.position = position;
            // A Transform can't be added as a component, so for T = Transform the new object's own
            // transform is returned. Casting through Component lets the generic cast compile.
            return typeof(T) == typeof(Transform) ? (T)(Component)t : t.gameObject.AddComponent<T>();
        }

        static RectTransform Rect(this Component c) { return (RectTransform)c.transform; }

        static GameObject Bike(string name)
        {
            var bike = new GameObject(name);
            bike.AddComponent<Rigidbody>();
            // The collider's centre is raised 0.6 above the object's origin.
            bike.AddComponent<BoxCollider>().center = new Vector3(0, 0.6f, 0);
            bike.AddComponent<BikeControl>();
            bike.AddComponent<RouteManager>();
            return bike;
        }

        // A ranking row: medal, place, name, time or distance and background, plus the row type's own Text field.
        static GameObject RankRow<T>(string name, string extra) where T : MonoBehaviour
        {
            var row = Add<T>(name);
            row.gameObject.AddComponent<Image>();
            // An Image field is made only when T declares a public field of that name. The Text
            // fields are set for every listed name, and a null extra is skipped.
            foreach (var f in new[] { "rankIcon", "bgObject", "avatar" })
                if (typeof(T).GetField(f) != null) UnityHost.SetField(row, f, Add<Image>(f, row.transform).transform);
            foreach (var f in new[] { "rankText", "nameObject", "raceTimeText", extra }.Where(f => f != null))
                UnityHost.SetField(row, f, Add<Text>(f, row.transform).transform);
            return row.gameObject;
        }

        static GameResultDialog ResultDialog(Transform canvas)
        {
            var dialog = Add<GameResultDialog>("GameResultDialog", canvas);
            // Each name f gets a Text named f, assigned to field f + "Transform"; for example,
            // "maxSpeed" fills maxSpeedTransform.
            foreach (var f in "username rank maxSpeed avgSpeed maxCad avgCad maxPower avgPower maxHeartRating avgHeartRating title listTitle".Split(' '))
                UnityHost.SetField(dialog, f + "Transform", Add<Text>(f, dialog.transform).transform);
            // distance and raceTime each get a container holding a Text named "value"; the
            // container, not the Text, is assigned to the field.
            foreach (var f in new[] { "distance", "raceTime" })
                UnityHost.SetField(dialog, f + "Transform", Add<Text>("value", Add<RectTransform>(f, dialog.transform)).transform.parent);
            foreach (var f in new[] { "exitBtn", "restartGame", "cancel" })
                UnityHost.SetField(dialog, f + "Transform", Add<Button>(f, dialog.transform).transform);
            foreach (var f in new[] { "speed", "cad", "power", "heart" })
            {
                // Each chart gets a Background image child and fills field f + "ChartTransform",
                // e.g. speedChartTransform.
                var chart = Add<WMG_Axis_Graph>(f + "Chart", dialog.transform);
                Add<Image>("Background", chart.transform);
                UnityHost.SetField(dialog, f + "ChartTransform", chart.transform);
            }
            var ranks = Add<TopRankControl>("RankList", dialog.transform);
            // The dialog's list uses TopRankItem rows with no extra field.
            ranks.rankItemPrefab = UnityHost.Prefab(() => RankRow<TopRankItem>("RankItem", null)).transform;
            UnityHost.SetField(dialog, "rankListTransform", ranks.transform);
            return dialog;
        }
    }

    /// <summary>Prints what the race shows: the waiting text (at most every 10 s), the countdown, the dashboard and
    /// the ranking every 5 s of racing, each finish, and 1.5 s after the match has finished (or the dashboard's "exit"
    /// was clicked) the dashboard, the result dialog's figures, charts and list, and the ranking.
    /// Clicks the buttons DORVOMEX_CLICK names ("seconds:button,..."), seconds after the scene started, as the user would
    /// (a button that isn't shown is reported and skipped).</summary>
    public class RaceReport : MonoBehaviour
    {
        /// <summary>
        /// nextDashboard is the race time of the next periodic print. report is the Time.time when
        /// the final report prints, negative while none is pending. start is when Start ran.
        /// nextRemind is the earliest time another reminder may print.
        /// </summary>
        float nextDashboard = 5f, report = -1f, start, nextRemind;
        string remind = "";
        /// <summary>
        /// Entries take the form "seconds:button". An unset variable gives an empty string, which
        /// yields no entries because empty entries are removed.
        /// </summary>
        string[] clicks = (Environment.GetEnvironmentVariable("DORVOMEX_CLICK") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Print stays subscribed until OnDestroy removes it, and start anchors the click times.
        /// </summary>
        void Start() { MatchJudge.Instance.MatchJudeEvent += Print; start = Time.time; }

        void OnDestroy() { MatchJudge.Instance.MatchJudeEvent -= Print; }

        void Print(object sender, MatchJudeEventArgs e)
        {
            if (e.Action == MatchJudeAction.StartCounter) Console.WriteLine("countdown " + MatchJudge.Instance.Countdown);
            if (e.Action == MatchJudeAction.PlayerMatchFinished)
                Console.WriteLine("finished " + e.Player.user.nickname + " lap " + e.Player.CurrentLoop + " " + e.Player.distance.ToString("0") + " m");
            // The final report waits 1.5 s after MatchFinished.
            if (e.Action == MatchJudeAction.MatchFinished) report = Time.time + 1.5f;
            // After a restart, periodic printing begins again at race time 5.
            if (e.Action == MatchJudeAction.RestartGame) nextDashboard = 5f;
        }

        void Update()
        {
            MatchManager m = GetComponent<MatchManager>();
            // ToList snapshots the due entries before clicks is reassigned; "3:StartGame" fires on
            // the first frame at least 3 s after Start.
            foreach (string c in clicks.Where(c => float.Parse(c.Split(':')[0]) <= Time.time - start).ToList())
            {
                // Drops every entry equal to c so none fires again; the snapshot still visits each
                // equal duplicate once.
                clicks = clicks.Where(x => x != c).ToArray();
                GameObject button = GameObject.Find(c.Split(':')[1]);
                Console.WriteLine((button ? "click " : "not shown: ") + c.Split(':')[1]);
                if (button) button.GetComponent<Button>().onClick.Invoke();
                // An "exit" entry schedules the final report 1.5 s later even when the button
                // isn't found.
                if (c.EndsWith(":exit")) report = Time.time + 1.5f;
            }
            // While MatchTimeRemind is hidden, the last text is kept, so nothing new prints.
            string r = m.MatchTimeRemind.gameObject.activeInHierarchy ? m.MatchTimeRemind.GetComponent<Text>().text : remind;
            // A changed reminder prints at most once per 10 s. A change that arrives inside that
            // window prints later if it still differs.
            if (r != remind && Time.time >= nextRemind)
            {
                Console.WriteLine("remind " + (remind = r));
                nextRemind = Time.time + 10f;
            }
            // Prints only while the match is Started. nextDashboard grows by 5 per print, giving
            // prints at race time 5, 10 and 15; after a jump of more than 5 s, it catches up one
            // print per frame.
            if (MatchJudge.Instance.MatchState == EMatchState.Started && MatchJudge.Instance.RaceTime >= nextDashboard)
            {
                nextDashboard += 5f;
                Console.WriteLine("dashboard " + Texts(m.dashboard, "speed", "cad", "power", "heartRate", "slope", "timer", "altitude", "distance"));
                Console.WriteLine("ranking " + Ranking(m));
            }
            // Returns until a report is pending and due; resetting report makes each report print
            // once.
            if (report < 0 || Time.time < report) return;
            report = -1f;
            Console.WriteLine("dashboard " + Texts(m.dashboard, "speed", "cad", "power", "heartRate", "slope", "timer", "altitude", "distance"));
            GameResultDialog d = m.gameResultDialog;
            // Reads the result dialog's Texts by field name, then each chart series' point count,
            // then each list row's name and time.
            Console.WriteLine("result " + Texts(d, "titleText", "usernameText", "rankText", "raceTimeText", "distanceText", "maxSpeedText", "avgSpeedText",
                "maxCadText", "avgCadText", "maxPowerText", "avgPowerText", "maxHeartText", "avgHeartText") + " charts "
                + string.Join(" ", d.GetComponentsInChildren<WMG_Series>().Select(s => s.pointValues.Count))
                + " list " + string.Join(", ", d.rankController.GetComponentsInChildren<TopRankItem>().Select(i => i.nameText.text + " " + i.raceTimeTextCmp.text)));
            // The ranking prints only while the top ranking is active.
            if (m.topRankCtrl.gameObject.activeInHierarchy) Console.WriteLine("ranking " + Ranking(m));
        }

        static string Ranking(MatchManager m)
        {
            // Name and time are joined with no separator between them.
            return string.Join(", ", m.topRankCtrl.GetComponentsInChildren<TopRankItem2>().Select(r => r.nameText.text + r.raceTimeTextCmp.text));
        }

        static string Texts(Component owner, params string[] fields)
        {
            // Reads each named Text field of owner through UnityHost.GetField and joins name=text
            // pairs with spaces.
            return string.Join(" ", fields.Select(f => f + "=" + UnityHost.GetField<Text>(owner, f).text));
        }
    }
}
