/*
 * Registers scenes 5 to 7 and builds each one in code. TestScene, OldRace and Widgets create the
 * objects and components their scripts use, wire fields on them (some by field name through
 * UnityHost.SetField) and end by calling Show. Show puts a Probe on an object named "Probe"; its
 * Start polls the given text functions every second and logs only the results that changed.
 * Buttons made with AddButton are found by object name, so Probe.Click, when called by name from
 * outside, can press them. Bike, Racer and RankRow are shared builders that return wired
 * components for the scenes and for prefab factories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvdeDor.Entites;
using RacingGameKit;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityStandardAssets.Water;

namespace DorvoMex.Example
{
    // The remaining scripts' scenes: 5 "testscene" (MatchTestScene, LockstepManager), 6 "oldrace"
    // (MatchScene on GameManager with a racer, a rival, the dashboard and the lap checks), 7 "widgets"
    // (text spacing, canvas scale, bike switch, gizmo, info dialog, water, rank list; -screen-width and
    // -screen-height on the command line set the screen as in a player). Each holds a "Probe" that
    // prints what the scene shows whenever it changes (checked each second); Probe.Click:A,B clicks
    // the buttons named A and B as a person would.
    public static partial class Scenes
    {
        /// <summary>
        /// The index is the value DORVOMEX_SCENE takes to start in that scene, e.g. 7 builds
        /// Widgets.
        /// </summary>
        static partial void RegisterOthers()
        {
            UnityHost.RegisterScene(5, "testscene", TestScene);
            UnityHost.RegisterScene(6, "oldrace", OldRace);
            UnityHost.RegisterScene(7, "widgets", Widgets);
        }

        /// <summary>
        /// Reports scene state as log lines; each scene gets one Probe, created by Show.
        /// </summary>
        public class Probe : MonoBehaviour
        {
            /// <summary>
            /// Each function yields one line of text, and its position in this list is its slot in
            /// shown.
            /// </summary>
            public List<Func<string>> lines = new List<Func<string>>();
            /// <summary>
            /// The last text logged for each slot, null until the first poll.
            /// </summary>
            List<string> shown = new List<string>();

            /// <summary>
            /// Show is invoked by name right away and then every second, so a change is logged at
            /// most about a second after it happens.
            /// </summary>
            void Start() { InvokeRepeating("Show", 0, 1f); }

            void Show()
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    string s = lines[i]();
                    // A slot is added the first time its line is polled. Null differs from any
                    // text, so every line is logged on the first poll, except one that returns
                    // null.
                    if (i >= shown.Count) shown.Add(null);
                    // Stores the new text in the slot and logs it in one step; an unchanged line
                    // stays silent.
                    if (shown[i] != s) Debug.Log(shown[i] = s);
                }
            }

            /// <summary>
            /// Presses buttons by object name in order: "Ride0,Ride1" invokes Ride0's onClick and
            /// then Ride1's within the same call, as clicks would.
            /// </summary>
            public void Click(string names)
            {
                foreach (string n in names.Split(',')) GameObject.Find(n).GetComponent<Button>().onClick.Invoke();
            }
        }

        /// <summary>
        /// Adds a new object named "Probe". Each builder calls this once, which gives the single
        /// object that Program.SendMessage finds for Probe.Click.
        /// </summary>
        static Probe Show(params Func<string>[] lines)
        {
            var probe = Add<Probe>("Probe");
            probe.lines.AddRange(lines);
            return probe;
        }

        /// <summary>
        /// Makes a Button under parent and wires click to it; the name given here is what Click and
        /// GameObject.Find use.
        /// </summary>
        static void AddButton(string name, Transform parent, UnityAction click) { Add<Button>(name, parent).onClick.AddListener(click); }

        // A bike of the bike asset with its rider and one camera view.
        static BikeControl Bike(string name, bool control)
        {
            // activeControl decides whether this bike takes the controls. Rider and View are child
            // transforms registered in bikeSetting.
            var bike = Add<BikeControl>(name);
            bike.activeControl = control;
            bike.bikeSetting.bikerMan = Add<Transform>("Rider", bike.transform);
            bike.bikeSetting.cameraSwitchView.Add(Add<Transform>("View", bike.transform));
            return bike;
        }

        /// <summary>
        /// Creates one spawn point named "0", a bike camera and MatchTestScene, which is given the
        /// camera, a player scale of 0.5 and a bike factory. The probe reports how many bikes
        /// exist, how many are under control, which x scales appear and what the camera follows.
        /// </summary>
        public static void TestScene()
        {
            var camera = Add<BikeCamera>("Main Camera");
            var spawns = Add<SpawnPointManager>("SpawnPoints");
            Add<SpawnPointItem>("0", spawns.transform);
            var test = Add<MatchTestScene>("MatchTest");
            test.mainCamera = camera.transform;
            test.playerScale = 0.5f;
            // bikerPrefab is set by field name. The prefab comes from a factory lambda that builds
            // a controlled bike.
            UnityHost.SetField(test, "bikerPrefab", UnityHost.Prefab(() => Bike("Biker", true).gameObject));
            Add<LockstepManager>("Lockstep");
            Show(() =>
            {
                var bikers = UnityEngine.Object.FindObjectsOfType<BikeControl>();
                // Distinct collapses equal scales, so three bikes all at 0.5 print "scale 0.5"
                // once.
                return "bikers " + bikers.Length + ", under control " + bikers.Count(b => b.activeControl) + ", scale " + string.Join(",", bikers.Select(b => b.transform.localScale.x).Distinct())
                    + "; camera follows " + (camera.target ? camera.target.name : "nothing");
            }, () => "LockstepManager.Instance is " + LockstepManager.Instance.name);
        }

        public static void OldRace()
        {
            var route = Add<WayPointManager>("_WayPointManager");
            float[] heights = { 0, 2, 10, 10 };
            // Places four waypoints 100 apart along z, named "0" to "3", at heights 0, 2, 10 and
            // 10: a climb of 2, then 8, then a flat last stretch.
            for (int i = 0; i < heights.Length; i++) Add<Transform>(i.ToString(), route.transform).position = new Vector3(0, heights[i], i * 100);
            Add<SpawnPointItem>("0", Add<SpawnPointManager>("SpawnPoints").transform);
            var dashboard = Add<HeadDashboard>("HeadDashboard");
            // Each name f fills the dashboard field f + "GO"; for example, "speedGO" gets the Text
            // named "speed".
            foreach (string f in new[] { "speed", "cad", "power", "heartRate", "slope", "altitude", "timer", "distance" })
                UnityHost.SetField(dashboard, f + "GO", Add<Text>(f, dashboard.transform).gameObject);
            UnityHost.SetField(dashboard, "exitBtnGO", Add<Button>("Exit", dashboard.transform).gameObject);
            var game = Add<MatchScene>("GameManager");
            game.dashboard = dashboard;
            game.totalSeries = Add<WMG_Series>("进度");
            game.PlayerBeaconPrefab = UnityHost.Prefab(() => Add<RectTransform>("Beacon").gameObject);
            // Both racers point at the same MatchScene. Only Racer takes the controls, and Rival
            // starts 2 units to its side on x.
            GameRacer racer = Racer("Racer", true, game), rival = Racer("Rival", false, game);
            rival.transform.position = new Vector3(2, 0, 0);
            // isTrigger makes both checks volumes that report entry instead of solid blocks.
            Add<LoopStartCheck>("LoopStart").gameObject.AddComponent<BoxCollider>().isTrigger = true;
            Add<LoopFinishedCheck>("LoopFinished").gameObject.AddComponent<BoxCollider>().isTrigger = true;
            Show(() => "race started " + game.IsRaceStared + ", finished " + game.IsRaceFinished,
                () => "dashboard " + string.Join(" ", dashboard.GetComponentsInChildren<Text>().Select(t => t.name + " " + t.text)),
                () => racer.Player == null ? "Racer waits for its rider" : "Racer " + racer.Player.user.nickname + " at " + racer.transform.position + ", " + racer.Player.speedRecords.Count
                    + " records, last speed " + racer.Player.speedRecords.Cast<float>().LastOrDefault() + " heart " + racer.Player.heartRatingRecords.Cast<int>().LastOrDefault(),
                () => rival.Player == null ? "Rival waits for its rider" : "Rival " + rival.Player.user.nickname + " at " + rival.transform.position + ", waypoint "
                    + rival.GetComponent<RouteManager>().m_CurrentWaypointIndex + ", beacon at " + rival.Player.beacon.position);
        }

        /// <summary>
        /// Adds a Rigidbody, a GameRacer tied to the given MatchScene and a RouteManager to a new
        /// Bike, in that order.
        /// </summary>
        static GameRacer Racer(string name, bool control, MatchScene game)
        {
            var bike = Bike(name, control);
            bike.gameObject.AddComponent<Rigidbody>();
            var racer = bike.gameObject.AddComponent<GameRacer>();
            racer.scene = game;
            bike.gameObject.AddComponent<RouteManager>();
            return racer;
        }

        /// <summary>
        /// Builds one canvas of widgets, each with a button that drives it and a probe line that
        /// shows its result.
        /// </summary>
        public static void Widgets()
        {
            string[] args = Environment.GetCommandLineArgs();
            int w = Array.IndexOf(args, "-screen-width"), h = Array.IndexOf(args, "-screen-height");
            // Index 0 is the program path, so a flag that is absent (-1) or found at 0 is ignored.
            // When both flags are present, each must be followed by an integer, or int.Parse
            // throws.
            if (w > 0 && h > 0) UnityHost.SetScreen(int.Parse(args[w + 1]), int.Parse(args[h + 1]));
            var canvas = Add<CanvasScaler>("Canvas");
            canvas.gameObject.AddComponent<CanvasScaleHandler>();
            var text = Add<Text>("SpacedText", canvas.transform);
            text.text = "DORVO\nMEX";
            // The probe's second line shows this spacing value beside the left edge it yields for
            // each character.
            text.gameObject.AddComponent<TextSpacing>()._textSpacing = 4;

            var bikes = Add<BikeSwitch>("BikeSwitch");
            var camera = Add<BikeCamera>("Main Camera");
            bikes.MyCamera = camera.transform;
            // Creates three slots, filled below with bikes spaced 3 apart on x: Bike0 at 0, Bike1
            // at 3 and Bike2 at 6.
            bikes.Bikes = new Transform[3];
            for (int i = 0; i < 3; i++)
            {
                // The copy gives each button's lambda its own index; capturing i instead would
                // leave all three seeing 3 once the loop ends.
                int n = i;
                bikes.Bikes[i] = Bike("Bike" + i, false).transform;
                bikes.Bikes[i].position = new Vector3(3 * i, 0, 0);
                AddButton("Ride" + i, canvas.transform, () => bikes.CurrentBikeActive(n));
            }

            var gizmo = Add<GizmoObject>("Gizmo");
            gizmo.GColor = Color.red;
            gizmo.GSize = 2;
            gizmo.transform.position = new Vector3(1, 2, 3);
            gizmo.transform.rotation = Quaternion.Euler(0, 90, 0);

            var dialog = Add<InfoDialog>("InfoDialog", canvas.transform);
            Text title = Add<Text>("Title", dialog.transform), content = Add<Text>("Content", dialog.transform);
            UnityHost.SetField(dialog, "title", title.transform);
            UnityHost.SetField(dialog, "content", content.transform);
            UnityHost.SetField(dialog, "btn", Add<Button>("Close", dialog.transform).transform);
            // The dialog starts hidden. The ShowInfo button calls ShowDialog, and the probe tells
            // shown from hidden by activeSelf.
            dialog.gameObject.SetActive(false);
            dialog.InfoDialogClickEvent += (s, e) => Debug.Log("InfoDialogClickEvent");
            AddButton("ShowInfo", canvas.transform, () => dialog.ShowDialog("Notice", "The race starts soon", () => Debug.Log("InfoDialog callback")));

            var water = Add<WaterBase>("Water");
            // A material is assigned here so that the probe line can read _WorldLightDir from it.
            water.sharedMaterial = new Material();
            var waves = water.gameObject.AddComponent<GerstnerDisplace>();
            var sun = Add<Transform>("Sun");
            sun.rotation = Quaternion.Euler(90, 0, 0);
            water.gameObject.AddComponent<SpecularLighting>().specularLight = sun;
            // Toggles GerstnerDisplace; the probe watches the effect through the
            // WATER_VERTEX_DISPLACEMENT shader keywords.
            AddButton("Waves", canvas.transform, () => waves.enabled = !waves.enabled);

            var rank = Add<TopRankControl>("TopRank", canvas.transform);
            rank.rankItemPrefab = UnityHost.Prefab(() => RankRow().gameObject).transform;
            string[] names = { "Ann", "Bo", "Cy", "Di", "Ed" };
            // The index i sets the values: Ann has distance 5000 and time 600, and Ed (i = 4) has
            // 2600 and 720.
            var riders = names.Select((s, i) => new RankUser { nickname = s, distance = 5000 - 600 * i, raceTime = 600 + 30 * i }).ToList();
            // Adds every rider with its list index, from Ann at 0 to Ed at 4.
            AddButton("AddRanks", canvas.transform, () => { for (int i = 0; i < riders.Count; i++) rank.addItem(riders[i], i); });
            AddButton("UpdateRank", canvas.transform, () =>
            {
                // Clears the rows and prepares five. It then ranks only the first four riders, Ann
                // to Di, each wrapped in a GamePlayer.
                rank.removeAllObj();
                rank.PrepareRankItems(5);
                rank.UpdateRank(riders.Take(4).Select(u => new GamePlayer { user = u }).ToList());
            });
            AddButton("ClearRank", canvas.transform, rank.removeAllObj);

            // For a Ray, the gizmo line gives its two ends. For any other gizmo, it gives the
            // position (From through Matrix) and the size (the length of (To.x, 0, 0) through
            // Matrix), so an unscaled matrix leaves To.x as it is.
            Show(() => "canvas " + Screen.width + "x" + Screen.height + " matchWidthOrHeight " + canvas.matchWidthOrHeight,
                () => "text spacing " + text.GetComponent<TextSpacing>()._textSpacing + ": " + CharacterPlaces(text),
                () => "camera follows " + (camera.target ? camera.target.name : "nothing") + ", control "
                    + string.Join(" ", bikes.Bikes.Select(b => b.name + (b.GetComponent<BikeControl>().activeControl ? " on" : " off"))),
                () => "gizmos " + string.Join("; ", UnityHost.DrawGizmos().Select(g => g.Kind + " " + g.Color + " "
                    + (g.Kind == "Ray" ? g.From + " -> " + g.To : "at " + g.Matrix.MultiplyPoint3x4(g.From) + " world size " + (g.Matrix.MultiplyPoint3x4(new Vector3(g.To.x, 0, 0)) - g.Matrix.MultiplyPoint3x4(Vector3.zero)).magnitude))),
                () => dialog.gameObject.activeSelf ? "info dialog shows " + title.text + ": " + content.text : "info dialog hidden",
                () => "water displacement " + (Shader.IsKeywordEnabled("WATER_VERTEX_DISPLACEMENT_ON") ? "on" : "")
                    + (Shader.IsKeywordEnabled("WATER_VERTEX_DISPLACEMENT_OFF") ? "off" : "") + ", _WorldLightDir " + water.sharedMaterial.GetVector("_WorldLightDir"),
                () => "rank " + string.Join(" | ", rank.GetComponentsInChildren<TopRankItem>().Select(r => (r.rankIcon.gameObject.activeSelf ? r.rankIconCmp.sprite.name : r.rankTextCmp.text)
                    + " " + r.nameText.text + " " + r.raceTimeTextCmp.text + (r.GetComponent<Image>().color == Color.white ? " white" : " grey"))));
        }

        /// <summary>
        /// Builds a rank row for TopRankControl: an Image root with a TopRankItem and child
        /// transforms for the icon, rank text, name, race time and avatar.
        /// </summary>
        static TopRankItem RankRow()
        {
            var item = Add<Image>("RankItem").gameObject.AddComponent<TopRankItem>();
            item.rankIcon = Add<Image>("RankIcon", item.transform).transform;
            item.rankText = Add<Text>("RankText", item.transform).transform;
            item.nameObject = Add<Text>("Name", item.transform).transform;
            item.raceTimeText = Add<Text>("RaceTime", item.transform).transform;
            item.avatar = Add<Image>("Avatar", item.transform).transform;
            return item;
        }

        // The left edge of each character's quad, line by line, as the text's mesh effects leave it.
        public static string CharacterPlaces(Text text)
        {
            // Each character takes four vertices in this list, so character k's quad starts at
            // vertex 4k.
            List<UIVertex> mesh = UnityHost.Mesh(text);
            return string.Join(" / ", text.text.Split('\n').Select((line, l) => string.Join(" ", line.Select((c, i) =>
                c + "@" + mesh[4 * (text.text.Split('\n').Take(l).Sum(s => s.Length + 1) + i)].position.x))));
        }
    }
}
