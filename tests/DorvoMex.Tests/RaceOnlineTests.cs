/*
 * Each test builds a race server and a companion app from one JSON match, connects Bo through a
 * ServerRider session, loads scene 1 and then advances the Unity host clock. It asserts on
 * MatchJudge, the MatchManager UI and the packets Bo receives. Race must run first in every test:
 * it creates the server, the app and the connection that BoEnters and BoRides use. Race state
 * lives in the MatchJudge and GameDataManager singletons, so the constructor and Dispose both
 * reset the world and clear IsMatchInited to keep one test's race out of the next.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using DorvoMex.Example;
using DorvoMex.Player;
using DorvoMex.Race;
using EvdeDor.Entites;
using Newtonsoft.Json.Linq;
using Servers;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

// The race scene online (match types 1, 2 and 3) as the example builds it, against the race server stand-in
// (8084 match, 8085 park) and the companion app (8721) giving this world one user; Bo rides on a session of the test's.
public class RaceOnlineTests : IDisposable
{
    CompanionApp app;
    RaceServer server;
    readonly ServerRider bo = new ServerRider(2);
    /// <summary>
    /// Taken once per test; every assertion on racers, observers, finishers and match state reads
    /// this object.
    /// </summary>
    readonly MatchJudge judge = MatchJudge.Instance;

    public RaceOnlineTests()
    {
        UnityHost.ResetWorld();
        Scenes.Register();
        GameDataManager.Instance.IsMatchInited = false;
    }

    public void Dispose()
    {
        UnityHost.ResetWorld();
        bo.Close();
        // Only Race creates app and server, so a test that fails before calling it leaves them
        // null.
        if (app != null) app.Dispose();
        if (server != null) server.Dispose();
        GameDataManager.Instance.IsMatchInited = false;
    }

    // The server's match (its settings over type 1, one lap, start mode 2 by Ana); this world is user `me`. Bo enters
    // first when boFirst, then does `before`; the race is loaded and waits until this world's riders are placed.
    MatchManager Race(string match, int me = 1, bool boFirst = true, Action before = null)
    {
        // The match string is spliced in after "userId:1,", so an empty string closes the object
        // as it is. A setting such as matchType:2 follows the default of the same key, and the
        // tests rely on the later value being the one read.
        var config = JObject.Parse("{match:{matchId:7,matchType:1,matchLoop:1,matchMiles:0,gameStatus:0,startModel:2,userId:1," + match
            + "},users:[{userId:1,nickname:'Ana',roleType:1},{userId:2,nickname:'Bo',roleType:1,cloth:1},{userId:3,nickname:'Cy',roleType:0}]}");
        // Only match type 2, the park ride, uses 8085; types 1 and 3 use 8084, and Bo connects to
        // the same port the server listens on.
        int port = (int)config["match"]["matchType"] == 2 ? 8085 : 8084;
        server = new RaceServer(config, port);
        // The companion gets a deep copy whose users hold only entry me - 1: me 1 gives Ana, me 3
        // gives Cy with roleType 0. The server keeps all three users.
        var mine = (JObject)config.DeepClone();
        mine["users"] = new JArray(config["users"][me - 1]);
        app = new CompanionApp(mine, 8721);
        bo.ServerConnect("127.0.0.1", port);
        // Bo waits for the server's acknowledgement and then up to 5 s for CONNECTED before any
        // entry is sent.
        bo.Gets(MessageType.CMD_GM_ACK);
        Assert.True(SpinWait.SpinUntil(() => bo.ServerState == NetworkState.CONNECTED, 5000));
        if (boFirst) BoEnters();
        if (before != null) before();
        // EntryPlayerCount is set to 1 through reflection, after Bo's entry and before the scene
        // loads.
        typeof(GameDataManager).GetProperty("EntryPlayerCount").SetValue(GameDataManager.Instance, 1);
        SceneManager.LoadScene(1);
        // The scene counts as ready when racers plus observers reach 2 with Bo already entered
        // (Ana and Bo), or 1 otherwise, this world's own user alone.
        Assert.True(UnityHost.RunUntil(() => judge.RacerList != null && judge.RacerList.Count + judge.ObPlayerList.Count == (boFirst ? 2 : 1)));
        return GameObject.Find("GameManager").GetComponent<MatchManager>();
    }

    JObject BoEnters()
    {
        // The entry names match 7, the matchId in the config; the reply of the same type comes
        // back as JSON so callers can read its playerList.
        bo.Sends(MessageType.CMD_3D_GAME_ENTRY, Encoding.UTF8.GetBytes("{\"MatchId\":7}"));
        return Json(bo.Gets(MessageType.CMD_3D_GAME_ENTRY));
    }


    // Bo's ride as CMD_GM_GAME_DATA (cadence 70, power 140, heart 110), and waits until this world has it.
    void BoRides(float speed, float distance)
    {
        // Layout: user id at 0, speed at 4, cadence at 8, distance at 16, race time at 60, heart
        // at 64, power at 68; every other byte stays zero.
        var b = new byte[76];
        NetPackage.writeInt32(2, b, 0);
        NetPackage.writeFloat(speed, b, 4);
        NetPackage.writeFloat(70, b, 8);
        NetPackage.writeFloat(distance, b, 16);
        // Race time in seconds is distance over speed turned from km/h into m/s: 200 m at 36 km/h
        // gives 200 / 36 * 3.6 = 20 s.
        NetPackage.writeFloat(distance / speed * 3.6f, b, 60);
        NetPackage.writeInt32(110, b, 64);
        NetPackage.writeInt32(140, b, 68);
        bo.Sends(MessageType.CMD_GM_GAME_DATA, b);
        // Waiting for this exact distance shows that this packet, not an earlier one, reached Bo's
        // player; the extra step runs one more frame on it.
        Assert.True(UnityHost.RunUntil(() => Rider("Bo").distance == distance));
        UnityHost.Step(0.02f);
    }

    static JObject Json(NetPackage p) { return JObject.Parse(p.Content); }

    static string Text(string name) { return GameObject.Find(name) == null ? "" : GameObject.Find(name).GetComponent<Text>().text; }

    GamePlayer Rider(string name) { return judge.PlayerList.First(p => p.user.nickname == name); }

    /// <summary>
    /// Each top-rank row reads as its trimmed name, a space and its time or distance text, in the
    /// order of topRankCtrl's children.
    /// </summary>
    string[] Ranking(MatchManager m) { return m.topRankCtrl.GetComponentsInChildren<TopRankItem2>().Select(r => r.nameText.text.Trim() + " " + r.raceTimeTextCmp.text).ToArray(); }

    [Fact]
    public void NamedUserStartsForBothRankingIsLiveBothFinishAndTheNamedUserRestarts()
    {
        MatchManager m = Race("");
        // Bo hears of Ana's spawn as soon as the scene is loaded, before anyone starts.
        Assert.Equal("Ana", (string)Json(bo.Gets(MessageType.CMD_GM_GAME_SPAWN))["data"]["nickname"]);
        Assert.True(m.startGameBtn.gameObject.activeSelf);
        Assert.Equal("等待开始比赛中...", Text("MatchTimeRemind"));
        // Ana rides at 54 km/h (15 m/s), cadence 80, power 150, heart 120.
        app.Ride("54 80 150 120");
        m.startGameBtn.onClick.Invoke();
        // The start click has to reach the server; Bo receiving the start proves it did.
        bo.Gets(MessageType.CMD_GM_GAME_START);
        // The click shows startTimer at once; the countdown begins when this world gets the start too.
        Assert.True(UnityHost.RunUntil(() => m.startTimer.GetComponent<Text>().text == "5"));
        UnityHost.Run(5.1f);
        Assert.Equal(EMatchState.Started, Rider("Bo").MatchState);

        UnityHost.Run(8f);
        Assert.Equal("6%", Text("slope"));
        BoRides(36, 200);
        UnityHost.Run(3f);
        Assert.InRange(Rider("Bo").transform.position.z, 210f, 230f);
        // Bo's 200 m of the 0.30 km route puts him first; Ana's text shifts with frame timing, so
        // only her name is compared.
        Assert.Equal(new[] { "Bo 0.20 / 0.30km", "Ana" }, Ranking(m).Select(r => r.StartsWith("Ana") ? "Ana" : r));
        // The followed leader is Bo, a remote rider: his slope and altitude on the way down.
        Assert.Same(Rider("Bo"), judge.MainPlayer);
        Assert.Equal("-6%", Text("slope"));
        Assert.InRange(Rider("Bo").Altitdue, 1.2f, 2.4f);
        NetPackage data = default(NetPackage);
        // Polls Bo's received packets, for up to 5 s, for the last one of type 9 whose float at
        // offset 16 is past 140. ByteData stays null until one arrives.
        Assert.True(SpinWait.SpinUntil(() => (data = bo.Got.LastOrDefault(p => p.MessageType == 9)).ByteData != null && NetPackage.readFloat(data.ByteData, 16) > 140, 5000));
        Game3DData ana = null;
        // NetworkAgent decodes the packet through its own handler, which captures the Game3DData.
        new NetworkAgent { GameDataHandler = d => ana = d }.handlePacket(data);
        Assert.Equal(76, data.ByteData.Length);
        Assert.Equal(new[] { 1f, 54f, 80f, 150f, 120f }, new[] { ana.userId, ana.speed, ana.cadence, ana.power, ana.heart });
        // After the countdown Ana has ridden about 11 s at 15 m/s, some 165 m; the range absorbs
        // frame timing.
        Assert.InRange(ana.distance, 140f, 175f);
        // At 15 m/s race time is distance / 15, compared to whole seconds.
        Assert.Equal(ana.distance / 15f, ana.raceTime, 0);

        UnityHost.Run(10f);
        // Ten seconds more take Ana past 300 m, so she finishes while Bo is still at 200 m.
        Assert.Equal(EMatchState.Finished, Rider("Ana").MatchState);
        Assert.True(UnityHost.RunUntil(() => { lock (app.Slopes) return app.Slopes.Count > 2; }, 5));
        // Slopes is read under its lock; three slope messages arrived in this order as fractions:
        // 6 %, -6 % and 0.
        lock (app.Slopes) Assert.Equal(new[] { "{\"slope\":0.06}", "{\"slope\":-0.06}", "{\"slope\":0}" }, app.Slopes);
        // 310 m is past the 300 m route, so Bo finishes and the match ends with him.
        BoRides(36, 310);
        UnityHost.Run(1f);
        Assert.Equal(EMatchState.Finished, judge.MatchState);
        Assert.True(m.gameResultDialog.restartBtn.gameObject.activeSelf);
        Assert.Equal(new[] { "Ana", "Bo" }, judge.FinishedPlayerList.Select(p => p.user.nickname));
        // The final dialog shows the followed Bo from his two reported seconds.
        Assert.Equal("Bo|36|36|70|70|140|140|110|110", string.Join("|", new[] { "usernameText", "maxSpeedText", "avgSpeedText", "maxCadText", "avgCadText",
            "maxPowerText", "avgPowerText", "maxHeartText", "avgHeartText" }.Select(f => UnityHost.GetField<Text>(m.gameResultDialog, f).text)));
        // Every chart series holds one point per report Bo sent, two here.
        Assert.All(m.gameResultDialog.GetComponentsInChildren<WMG_Series>(), s => Assert.Equal(2, s.pointValues.Count));
        m.gameResultDialog.restartBtn.onClick.Invoke();
        bo.Gets(MessageType.CMD_GM_GAME_RESTART);
        // Restart puts the match back into Waiting with both riders racing again.
        Assert.True(UnityHost.RunUntil(() => judge.RacerList.Count == 2 && judge.MatchState == EMatchState.Waiting));
        Assert.Equal("Ana", (string)Json(bo.Gets(MessageType.CMD_GM_GAME_SPAWN))["data"]["nickname"]);
        Assert.True(m.startGameBtn.gameObject.activeSelf);
        Assert.Empty(UnityHost.Errors);
    }

    [Fact]
    public void ARiderWhoEntersTheRunningRaceRidesIsRecordedAndFinishes()
    {
        // Bo stays out until the race is under way.
        MatchManager m = Race("", boFirst: false);
        Assert.True(UnityHost.RunUntil(() => Text("MatchTimeRemind") == "等待开始比赛中..."));
        app.Ride("54 80 150 120");
        m.startGameBtn.onClick.Invoke();
        Assert.True(UnityHost.RunUntil(() => m.startTimer.GetComponent<Text>().text == "5"));
        // The countdown plus 3 s of riding pass before Bo enters mid-race.
        UnityHost.Run(5.1f + 3f);
        BoEnters();
        Assert.True(UnityHost.RunUntil(() => judge.RacerList.Count == 2));
        BoRides(36, 100);
        // His first report makes him Started at once, with no countdown of his own.
        Assert.Equal(EMatchState.Started, Rider("Bo").MatchState);
        // Ana has now ridden about 23 s at 15 m/s, some 345 m, past the route.
        UnityHost.Run(20f);
        BoRides(36, 310);
        UnityHost.Run(1f);
        Assert.Equal(new[] { "Ana", "Bo" }, judge.FinishedPlayerList.Select(p => p.user.nickname));
        // Two speed records, one per report Bo sent.
        Assert.Equal(2, Rider("Bo").speedRecords.Count);
        Assert.Equal(EMatchState.Finished, judge.MatchState);
    }

    [Fact]
    public void AGameThatEntersTheStartedMatchCountsDownWithoutTheStartButton()
    {
        // gameStatus:2 marks the match as already started, so the countdown needs no click and the
        // button stays hidden.
        MatchManager m = Race("gameStatus:2");
        Assert.True(UnityHost.RunUntil(() => m.startTimer.GetComponent<Text>().text == "5"));
        Assert.False(m.startGameBtn.gameObject.activeSelf);
    }

    [Fact]
    public void DistanceRaceCountsDownToTheSyncedMatchTimeAndEndsOnDistance()
    {
        // A type 3 race of 100 m with startModel 1; matchTime '+3600' puts the synced start about
        // an hour ahead.
        MatchManager m = Race("matchType:3,matchMiles:100,startModel:1,matchTime:'+3600'");
        Assert.True(UnityHost.RunUntil(() => Text("MatchTimeRemind").StartsWith("距离比赛开始 00:59:")));
        Assert.False(m.startGameBtn.gameObject.activeSelf);
        app.Ride("36 80 150 120");
        // Bo's begin message starts the countdown long before the synced time.
        bo.Sends(MessageType.CMD_GM_GAME_BEGIN, new byte[4]);
        Assert.True(UnityHost.RunUntil(() => m.startTimer.gameObject.activeSelf));
        // At 36 km/h (10 m/s), 9.5 s after the 5 s countdown make about 95 m, short of 100.
        UnityHost.Run(5.1f + 9.5f);
        Assert.Equal(EMatchState.Started, Rider("Ana").MatchState);
        // 0.6 s more pass 100 m; the race ends on distance and CurrentLoop stays 0.
        UnityHost.Run(0.6f);
        Assert.Equal(EMatchState.Finished, Rider("Ana").MatchState);
        Assert.Equal(0, Rider("Ana").CurrentLoop);
        BoRides(36, 100);
        Assert.Equal(EMatchState.Finished, Rider("Bo").MatchState);
    }

    [Fact]
    public void ParkRideStartsAtOnceShowsTheWeeklyRankingAndTheRidersRecords()
    {
        // Before the scene loads, Bo reports a finished park ride of 50 s, which the ranking shows
        // next.
        MatchManager m = Race("matchType:2", before: () => bo.Sends(MessageType.CMD_3D_GAME_FINISHED, Encoding.UTF8.GetBytes("{\"userId\":2,\"nickname\":\"Bo\",\"raceTime\":50}")));
        Assert.Equal(EMatchState.Started, Rider("Bo").MatchState);
        Assert.True(UnityHost.RunUntil(() => Ranking(m).Length == 1));
        Assert.Equal("Bo 00:00:50", Ranking(m)[0]);
        app.Ride("54 80 150 120");
        // At 15 m/s the 300 m take Ana 20 s, which becomes her ranked time.
        UnityHost.Run(60.5f);
        Assert.Equal(EMatchState.Finished, Rider("Ana").MatchState);
        Assert.True(UnityHost.RunUntil(() => Ranking(m).Length == 2));
        // Ranked by time, Ana's 20 s go ahead of Bo's 50 s.
        Assert.Equal(new[] { "Ana 00:00:20", "Bo 00:00:50" }, Ranking(m));
        // Exiting opens the result dialog, whose records list holds Ana's one ride.
        m.dashboard.exitBtn.onClick.Invoke();
        var records = m.gameResultDialog.rankController;
        Assert.True(UnityHost.RunUntil(() => records.GetComponentsInChildren<TopRankItem>().Length == 1));
        Assert.Equal("用时：00:00:20", records.GetComponentInChildren<TopRankItem>().raceTimeTextCmp.text);
    }

    [Fact]
    public void ObserverIsNotRankedNorAnnouncedAndStartsAsTheNamedUser()
    {
        MatchManager m = Race("userId:3", me: 3, boFirst: false);
        // As the observer, the host player carries an ObViewPlayer.
        Assert.IsType<ObViewPlayer>(judge.HostPlayer.transform.GetComponent<DorvoMex.Player.NetworkPlayer>());
        // The entry reply lists only Bo; Cy is not announced.
        Assert.Equal(new[] { "Bo" }, BoEnters()["data"]["playerList"].Select(u => (string)u["nickname"]));
        Assert.True(UnityHost.RunUntil(() => judge.RacerList.Count == 1));
        Assert.Equal("Bo", judge.RacerList[0].user.nickname);
        // The match userId 3 makes the observer the named user who may start.
        m.startGameBtn.onClick.Invoke();
        bo.Gets(MessageType.CMD_GM_GAME_START);
        // The click shows startTimer at once; the countdown begins when this world gets the start too.
        Assert.True(UnityHost.RunUntil(() => m.startTimer.GetComponent<Text>().text == "5"));
        UnityHost.Run(5.1f);
        BoRides(36, 20);
        UnityHost.Run(1f);
        // Only Bo is ranked: 20 m of the 0.30 km.
        Assert.Equal(new[] { "Bo 0.02 / 0.30km" }, Ranking(m));
        Assert.Same(Rider("Bo"), judge.MainPlayer);
        BoRides(36, 310);
        Assert.Equal(EMatchState.Finished, judge.MatchState);
        Assert.Empty(UnityHost.Errors);
    }

    [Fact]
    public void ARiderWhoLeavesDisappearsFromTheRace()
    {
        Race("");
        Transform bike = Rider("Bo").transform;
        // Closing Bo's session removes his bike; the destroyed Transform then equals null under
        // Unity's overloaded ==.
        bo.Close();
        Assert.True(UnityHost.RunUntil(() => judge.RacerList.Count == 1 && bike == null));
        Assert.Equal("Ana", judge.RacerList[0].user.nickname);
    }
}
