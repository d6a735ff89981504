/*
 * Tests the remaining scripts inside three scenes. Widgets holds the UI and rendering helpers,
 * TestScene holds MatchTestScene, and OldRace holds MatchScene, raced against a race server, a
 * companion app and Bo on a ServerRider session. Load runs one 0.02 s step after loading, so the
 * scene's components have had a first frame before any assertion. Only the OldRace tests create
 * the network pieces, through OldRace; Dispose resets the world and releases whichever of them
 * were made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DorvoMex.Example;
using EvdeDor.Entites;
using Newtonsoft.Json.Linq;
using Servers;
using UnityEngine;
using UnityEngine.UI;
using UnityStandardAssets.Water;
using Xunit;

// The remaining scripts in the scenes the example builds for them: 5 testscene, 6 oldrace (against the stand-in
// servers), 7 widgets.
public class ScriptsTests : IDisposable
{
    CompanionApp app;
    RaceServer server;
    readonly ServerRider bo = new ServerRider(2);

    public ScriptsTests() { UnityHost.ResetWorld(); }

    public void Dispose()
    {
        UnityHost.ResetWorld();
        bo.Close();
        if (app != null) app.Dispose();
        if (server != null) server.Dispose();
    }

    /// <summary>
    /// A missing or inactive object makes GameObject.Find return null, so GetComponent throws and
    /// the test fails at once.
    /// </summary>
    static T Find<T>(string name) { return GameObject.Find(name).GetComponent<T>(); }

    static void Click(string name) { Find<Button>(name).onClick.Invoke(); }

    static void Load(Action scene)
    {
        UnityHost.Load(scene);
        UnityHost.Step(0.02f);
    }

    [Fact]
    public void TextSpacingWidensEachLineButKeepsItsFirstCharacter()
    {
        Load(Scenes.Widgets);
        Text text = Find<Text>("SpacedText");
        // Each character sits 11 units after the one before it on its line, every line restarts at
        // 0, and lines are joined by " / ".
        Assert.Equal("D@0 O@11 R@22 V@33 O@44 / M@0 E@11 X@22", Scenes.CharacterPlaces(text));
        text.text = "AB\nC\nDE";
        // Explicit newlines give three lines, each starting at 0.
        Assert.Equal("A@0 B@11 / C@0 / D@0 E@11", Scenes.CharacterPlaces(text));
        // All four corners of a quad move: B is 7 wide.
        Assert.Equal(new[] { 11f, 18f, 18f, 11f }, UnityHost.Mesh(text).Skip(4).Take(4).Select(v => v.position.x));
    }

    [Theory]
    [InlineData(1920, 1080, 1)]
    [InlineData(1919, 1080, 0)]
    public void CanvasMatchesHeightFrom16To9AndWidthWhenNarrower(int width, int height, float match)
    {
        UnityHost.SetScreen(width, height);
        Load(Scenes.Widgets);
        // 1920 x 1080 is exactly 16:9 and matches height (1); one pixel narrower matches width
        // (0).
        Assert.Equal(match, Find<CanvasScaler>("Canvas").matchWidthOrHeight);
    }

    [Fact]
    public void BikeSwitchGivesTheCameraAndControlToOneBike()
    {
        Load(Scenes.Widgets);
        BikeCamera camera = Find<BikeCamera>("Main Camera");
        BikeControl bike = Find<BikeControl>("Bike1");
        // Switch is set to 1 first so the click can be seen to reset it to 0.
        camera.Switch = 1;
        Click("Ride1");
        Assert.Same(bike.transform, camera.target);
        Assert.Equal(0, camera.Switch);
        Assert.Same(bike.bikeSetting.bikerMan, camera.BikerMan);
        Assert.Same(bike.bikeSetting.cameraSwitchView, camera.cameraSwitchView);
        Click("Ride0");
        // After Ride0 only Bike0 keeps control; Bike1 loses the control Ride1 gave it.
        Assert.Equal(new[] { true, false, false }, new[] { "Bike0", "Bike1", "Bike2" }.Select(n => Find<BikeControl>(n).activeControl));
    }

    [Fact]
    public void GizmoDrawsItsRayAndACubeOfItsSizeAtItsPlaceAndRotation()
    {
        Load(Scenes.Widgets);
        List<GizmoCall> calls = UnityHost.DrawGizmos();
        GizmoCall ray = calls.Single(c => c.Kind == "Ray"), cube = calls.Single(c => c.Kind == "Cube");
        Assert.Equal(Color.red, ray.Color);
        Assert.Equal(Color.red, cube.Color);
        // The ray ends at (1.5, 2, 3).
        Assert.True(Vector3.Distance(new Vector3(1.5f, 2, 3), ray.To) < 1e-4f);
        // Turned 90 degrees about y and 2 across, the corner (+,+,+) lands at (2,3,2).
        Assert.True(Vector3.Distance(new Vector3(2, 3, 2), cube.Matrix.MultiplyPoint3x4(cube.From + cube.To / 2)) < 1e-4f);
    }

    [Fact]
    public void InfoDialogCloseRunsTheCallbackOnceHidesAndRaisesTheClickEvent()
    {
        Load(Scenes.Widgets);
        // The dialog is reached through the Canvas transform, which finds it even while inactive,
        // unlike GameObject.Find.
        InfoDialog dialog = GameObject.Find("Canvas").transform.Find("InfoDialog").GetComponent<InfoDialog>();
        int callbacks = 0, clicks = 0;
        dialog.InfoDialogClickEvent += (s, e) => clicks++;
        dialog.ShowDialog("Notice", "Soon", () => callbacks++);
        Assert.True(dialog.gameObject.activeSelf);
        Assert.Equal("Notice", Find<Text>("Title").text);
        Click("Close");
        Assert.False(dialog.gameObject.activeSelf);
        dialog.showDialog("Again", "Plain");
        Assert.Equal("Plain", Find<Text>("Content").text);
        // The first close ran the callback and hid the dialog; the second dialog has no callback
        // but still raises the click event, so callbacks stays 1 and clicks reaches 2.
        Click("Close");
        Assert.Equal(1, callbacks);
        Assert.Equal(2, clicks);
    }

    [Fact]
    public void WaterDisplacesWithItsStateCopiesTheLightAndWritesMeshesBack()
    {
        Load(Scenes.Widgets);
        Assert.True(Shader.IsKeywordEnabled("WATER_VERTEX_DISPLACEMENT_ON"));
        // Each click on Waves swaps the displacement keywords, so two clicks restore ON.
        Click("Waves");
        Assert.True(Shader.IsKeywordEnabled("WATER_VERTEX_DISPLACEMENT_OFF"));
        Assert.False(Shader.IsKeywordEnabled("WATER_VERTEX_DISPLACEMENT_ON"));
        Click("Waves");
        Assert.False(Shader.IsKeywordEnabled("WATER_VERTEX_DISPLACEMENT_OFF"));
        // A sun turned 90 degrees about y faces (1, 0, 0); after one step the water material's
        // _WorldLightDir carries that direction.
        Find<Transform>("Sun").rotation = Quaternion.Euler(0, 90, 0);
        UnityHost.Step(0.02f);
        Vector4 dir = Find<WaterBase>("Water").sharedMaterial.GetVector("_WorldLightDir");
        Assert.True(Math.Abs(dir.x - 1) < 1e-4f && Math.Abs(dir.z) < 1e-4f);

        Mesh mesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.one }, normals = new[] { Vector3.up, Vector3.up } };
        MeshContainer container = new MeshContainer(mesh);
        // Edits go to the container's arrays; the mesh keeps its old vertex until Update writes
        // both arrays back.
        container.vertices[1] = Vector3.up;
        container.normals[0] = Vector3.forward;
        Assert.Equal(Vector3.one, mesh.vertices[1]);
        container.Update();
        Assert.Equal(Vector3.up, mesh.vertices[1]);
        Assert.Equal(Vector3.forward, mesh.normals[0]);
    }

    [Fact]
    public void MatchTestSceneSpawnsTenIdleBikersAndFollowsTheLast()
    {
        Load(Scenes.TestScene);
        Find<MatchTestScene>("MatchTest").createPlayers();
        BikeControl[] bikers = UnityEngine.Object.FindObjectsOfType<BikeControl>();
        Assert.Equal(10, bikers.Length);
        Assert.All(bikers, b => Assert.False(b.activeControl));
        Assert.All(bikers, b => Assert.Equal(new Vector3(0.5f, 0.5f, 0.5f), b.transform.localScale));
        // The camera follows the last of the bikers found.
        Assert.Same(bikers.Last().transform, Find<BikeCamera>("Main Camera").target);
        // The scene's LockstepManager is the one Instance returns.
        Assert.Same(Find<LockstepManager>("Lockstep"), LockstepManager.Instance);
    }

    /// <summary>
    /// A row's rank reads as the medal sprite's name while its icon is active, else as its rank
    /// text.
    /// </summary>
    static string Rank(TopRankItem r) { return r.rankIcon.gameObject.activeSelf ? r.rankIconCmp.sprite.name : r.rankTextCmp.text; }

    [Fact]
    public void TopRankGivesMedalsToTheFirstThreeThenNumbersOnAlternatingRows()
    {
        Load(Scenes.Widgets);
        Click("AddRanks");
        TopRankItem[] rows = Find<TopRankControl>("TopRank").GetComponentsInChildren<TopRankItem>();
        Assert.Equal(new[] { "icon_gold", "icon_silver", "icon_bronze", "No.4", "No.5" }, rows.Select(Rank));
        Assert.Equal("Bo 4.40km", rows[1].nameText.text + " " + rows[1].raceTimeTextCmp.text);
        // Rows 2 and 4 are white, so the colour alternates starting from the second row.
        Assert.Equal(new[] { false, true, false, true, false }, rows.Select(r => r.GetComponent<Image>().color == Color.white));
    }

    [Fact]
    public void TopRankByTimeHasNoMedalsAndItsPoolHidesRowsLeftOver()
    {
        Load(Scenes.Widgets);
        TopRankControl rank = Find<TopRankControl>("TopRank");
        // showType 2 ranks by time: no medals, times shown instead.
        rank.showType = 2;
        Click("UpdateRank");
        TopRankItem[] rows = rank.GetComponentsInChildren<TopRankItem>();
        Assert.Equal(4, rows.Length);
        // Five children but only four active rows: GetComponentsInChildren skips inactive ones by
        // default, so one pooled row is hidden.
        Assert.Equal(5, rank.transform.childCount);
        // The height fits only the active rows, 4 x 58 = 232.
        Assert.Equal(4 * 58, ((RectTransform)rank.transform).rect.height);
        Assert.Equal("用时：00:10:00", rows[0].raceTimeTextCmp.text);
        Assert.All(rows, r => Assert.Equal("", Rank(r)));
        rank.addItem(new RankUser { nickname = "New" }, 5);
        // addItem at 5 adds a sixth child; a user with no time shows zero.
        Assert.Equal("用时：00:00:00", rank.transform.GetChild(5).GetComponent<TopRankItem>().raceTimeTextCmp.text);
        Click("ClearRank");
        // Destroy takes effect at the end of a frame, so one step is needed before the children
        // are gone.
        UnityHost.Step(0.02f);
        Assert.Equal(0, rank.transform.childCount);
    }

    // A CMD_GM_GAME_DATA payload as NetworkAgent reads it.
    static byte[] GameData(int userId, float speed, Vector3 position, int wayPoint)
    {
        byte[] b = new byte[76];
        NetPackage.writeInt32(userId, b, 0);
        NetPackage.writeFloat(speed, b, 4);
        NetPackage.writeFloat(position.x, b, 20);
        NetPackage.writeFloat(position.y, b, 24);
        NetPackage.writeFloat(position.z, b, 28);
        NetPackage.writeInt32(wayPoint, b, 44);
        return b;
    }

    // The older race against the race server stand-in (8084) and the companion app (8721), which gives this world Ana;
    // Bo rides on a session of the test's, entering before the scene when boFirst, else once the scene has its rider.
    // Each racer shows once it has its rider; Bo's begin starts the race.
    MatchScene OldRace(bool boFirst)
    {
        var config = JObject.Parse("{match:{matchId:7,matchType:1,matchLoop:1,matchMiles:0,gameStatus:0,startModel:2,userId:1},"
            + "users:[{userId:1,nickname:'Ana',roleType:1},{userId:2,nickname:'Bo',roleType:1}]}");
        server = new RaceServer(config, 8084);
        app = new CompanionApp(config, 8721);
        bo.ServerConnect("127.0.0.1", 8084);
        bo.Gets(MessageType.CMD_GM_ACK);
        Action enter = () => { bo.Sends(MessageType.CMD_3D_GAME_ENTRY, Encoding.UTF8.GetBytes("{\"MatchId\":7}")); bo.Gets(MessageType.CMD_3D_GAME_ENTRY); };
        if (boFirst) enter();
        // The scene starts from speed 0, so the first movement comes only from the companion's
        // ride.
        GameDataManager.getInstance().Speed = 0;
        UnityHost.Load(Scenes.OldRace);
        Assert.True(UnityHost.RunUntil(() => GameObject.Find("Racer") != null));
        if (!boFirst) enter();
        Assert.True(UnityHost.RunUntil(() => GameObject.Find("Rival") != null));
        // Bo's begin starts the race once both racers are shown.
        bo.Sends(MessageType.CMD_GM_GAME_BEGIN, new byte[4]);
        MatchScene game = Find<MatchScene>("GameManager");
        Assert.True(UnityHost.RunUntil(() => game.IsRaceStared));
        return game;
    }

    [Fact]
    public void MatchSceneRidesAsTheCompanionsUserAgainstTheServersRiderAndFinishesOnTheServersWord()
    {
        MatchScene game = OldRace(true);
        GameRacer racer = Find<GameRacer>("Racer"), rival = Find<GameRacer>("Rival");
        Assert.Equal("Ana", racer.Player.user.nickname);
        Assert.Same(racer.Player, racer.GetComponent<RouteManager>().gamePlayer);
        Assert.Equal("Bo", rival.Player.user.nickname);
        Assert.Same(game.totalSeries.transform, rival.Player.beacon.parent);
        app.Ride("18 80 150 120");
        // The companion's speed reaches GameDataManager before any timing is taken.
        Assert.True(UnityHost.RunUntil(() => GameDataManager.getInstance().Speed == 18));
        double time = game.RaceTime;
        float distance = game.racerDistance, z = racer.transform.position.z;
        UnityHost.Run(2f);
        Assert.Equal(2, game.RaceTime - time, 3);
        // 18 km/h is 5 m/s: 2 s add 2 to RaceTime and 10 m to the distance and to z.
        Assert.Equal(10, game.racerDistance - distance, 1);
        Assert.Equal(10, racer.transform.position.z - z, 0);
        Assert.Equal(120, racer.Player.heartRatingRecords.Cast<int>().Last());
        Assert.Equal(18f, racer.Player.speedRecords.Cast<float>().Last());
        // The HUD shows speed, cadence, power and a slope of 2 %.
        Assert.Equal(new[] { "18", "80", "150", "2%" }, new[] { "speed", "cad", "power", "slope" }.Select(n => Find<Text>(n).text));
        Assert.Equal(string.Format("{0:0.00}km", game.racerDistance / 1000f), Find<Text>("distance").text);

        // Bo's finish with raceTime 40 ends the race for this world.
        bo.Sends(MessageType.CMD_3D_GAME_FINISHED, Encoding.UTF8.GetBytes("{\"userId\":2,\"raceTime\":40}"));
        Assert.True(UnityHost.RunUntil(() => game.IsRaceFinished));
        time = game.RaceTime;
        UnityHost.Run(0.5f);
        // Once finished, RaceTime stays frozen.
        Assert.Equal(time, game.RaceTime);
        Assert.Empty(UnityHost.Errors);
    }

    [Fact]
    public void RemoteBikeSnapsToItsServerPlaceOnlyWhenMoreThan10mOff()
    {
        MatchScene game = OldRace(false);
        GameRacer rival = Find<GameRacer>("Rival");
        bo.Sends(MessageType.CMD_GM_GAME_DATA, GameData(2, 20, new Vector3(2, 0, 9), 0));
        Assert.True(UnityHost.RunUntil(() => rival.GetComponent<BikeControl>().cad == 50f));
        // The reported place is 9 m from the rival at (2, 0, 0), under 10 m, so the rival stays
        // put; cad reaching 50 only shows the packet arrived.
        Assert.Equal(new Vector3(2, 0, 0), rival.transform.position);
        bo.Sends(MessageType.CMD_GM_GAME_DATA, GameData(2, 80, new Vector3(0, 2, 150), 1));
        // 150 m off, the rival snaps exactly onto the reported place and takes waypoint 1.
        Assert.True(UnityHost.RunUntil(() => rival.transform.position == new Vector3(0, 2, 150)));
        Assert.Equal(1, rival.GetComponent<RouteManager>().m_CurrentWaypointIndex);
        Assert.Equal(69f, rival.GetComponent<BikeControl>().deviceSpeed);
        UnityHost.Run(1f);
        Vector3 point = game.totalSeries.getPoints()[1].transform.position;
        // The beacon hovers 10.5 above point 1 of totalSeries.
        Assert.Equal(point + new Vector3(0, 10.5f, 0), rival.Player.beacon.position);
    }
}
