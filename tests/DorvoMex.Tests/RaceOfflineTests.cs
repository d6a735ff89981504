using System;
using System.Collections.Generic;
using System.Linq;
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

// The race scene offline (match types 0 and 4), built by the example, with the companion app stand-in feeding
// the devices on 127.0.0.1:8721.
public class RaceOfflineTests : IDisposable
{
    CompanionApp app;
    /// <summary>
    /// Captured when each test object is built and used for every check on racers, order and match
    /// state.
    /// </summary>
    MatchJudge judge = MatchJudge.Instance;

    public RaceOfflineTests()
    {
        UnityHost.ResetWorld();
        Scenes.Register();
        // Cleared so the race scene sets the match up again instead of taking it as already set
        // up.
        GameDataManager.Instance.IsMatchInited = false;
    }

    public void Dispose()
    {
        UnityHost.ResetWorld();
        if (app != null) app.Dispose();
        GameDataManager.Instance.IsMatchInited = false;
    }

    // Starts the companion app with one user a device ("name:roleType"), loads the race and waits until every
    // device's setup has placed its rider or observer.
    void Race(int matchType, int matchLoop, params string[] users)
    {
        // Json.NET accepts the unquoted property names. matchMiles is 0, so these races do not end
        // by distance.
        var config = JObject.Parse("{match:{matchId:0,matchType:" + matchType + ",matchLoop:" + matchLoop + ",matchMiles:0},users:[]}");
        for (int i = 0; i < users.Length; i++)
            ((JArray)config["users"]).Add(JObject.Parse("{userId:" + (i + 1) + ",nickname:'" + users[i].Split(':')[0] + "',cloth:" + i + ",roleType:" + users[i].Split(':')[1] + ",devices:[1]}"));
        app = new CompanionApp(config, 8721);
        // Set through reflection; the scene waits for this many entries.
        typeof(GameDataManager).GetProperty("EntryPlayerCount").SetValue(GameDataManager.Instance, users.Length);
        SceneManager.LoadScene(1);
        // Both lists are summed because observers never join RacerList; 5 is the limit on the
        // wait.
        Assert.True(UnityHost.RunUntil(() => judge.RacerList != null && judge.RacerList.Count + judge.ObPlayerList.Count == users.Length, 5));
        UnityHost.Step(0.02f);
    }

    void Ride(string line)
    {
        app.Ride(line);
        // A positive speed on every racer shows that the fed line has reached all of them.
        Assert.True(UnityHost.RunUntil(() => judge.RacerList.All(p => p.updatedData.speed > 0), 5));
    }

    // Steps until the match has started, collecting the countdown that startTimer shows.
    List<string> Countdown(MatchManager manager)
    {
        var shown = new List<string>();
        // The loop is capped at 400 steps of 0.02 s, 8 s of game time, so a match that never
        // starts ends the loop instead of hanging it.
        for (int i = 0; i < 400 && judge.MatchState != EMatchState.Started; i++)
        {
            string text = manager.startTimer.GetComponent<Text>().text;
            // A text is recorded only while the timer is visible and when it differs from the last
            // one recorded, so each number appears once however many frames show it.
            if (manager.startTimer.gameObject.activeSelf && (shown.Count == 0 || shown.Last() != text)) shown.Add(text);
            UnityHost.Step(0.02f);
        }
        return shown;
    }

    static string Text(Component owner, string field) { return UnityHost.GetField<Text>(owner, field).text; }

    GamePlayer Rider(string name) { return judge.PlayerList.First(p => p.user.nickname == name); }

    [Fact]
    public void SingleRiderCountsDownRidesTheFedSpeedSendsTheSlopesShowsItsResultAndRestarts()
    {
        Race(0, 1, "Ana:1", "Cy:0");
        MatchManager manager = GameObject.Find("GameManager").GetComponent<MatchManager>();
        Assert.Equal(RoleType.Observer, Rider("Cy").RoleType);
        Assert.Same(Rider("Ana"), judge.MainPlayer);
        // The fields are speed, cadence, power and heart rate, in the order the dashboard shows
        // them; riders are separated by ";".
        Ride("36 80 150 120");
        Assert.Equal(new[] { "5", "4", "3", "2", "1" }, Countdown(manager));
        Assert.False(manager.startTimer.gameObject.activeSelf);

        UnityHost.Run(12.1f);
        GamePlayer ana = Rider("Ana");
        // 36 km/h is 10 m/s, so 12.1 s of riding puts the rider near 120 m, which the dashboard
        // also shows as 0.12km.
        Assert.InRange(ana.transform.position.z, 118f, 122f);
        Assert.Equal("36|80|150|120|6%|00:00:12|4|0.12km", string.Join("|", new[] { "speed", "cad", "power", "heartRate", "slope", "timer", "altitude", "distance" }.Select(f => Text(manager.dashboard, f))));

        // Pressing exit during the race opens the result dialog with no restart button. With a
        // constant feed, each maximum equals its average.
        manager.dashboard.exitBtn.onClick.Invoke();
        GameResultDialog dialog = manager.gameResultDialog;
        Assert.True(dialog.gameObject.activeSelf);
        Assert.False(dialog.restartBtn.gameObject.activeSelf);
        Assert.Equal("Ana|36|36|80|80|150|150|120|120", string.Join("|", new[] { "usernameText", "maxSpeedText", "avgSpeedText", "maxCadText", "avgCadText",
            "maxPowerText", "avgPowerText", "maxHeartText", "avgHeartText" }.Select(f => Text(dialog, f))));
        Assert.All(dialog.GetComponentsInChildren<WMG_Series>(), s => Assert.InRange(s.pointValues.Count, 11, 12));

        // 30 s at 10 m/s is about 300 m, where this one-loop race finishes.
        UnityHost.Run(20f);
        Assert.Equal(EMatchState.Finished, ana.MatchState);
        Assert.Equal(EMatchState.Finished, judge.MatchState);
        Assert.InRange(ana.raceTime, 29.9f, 30.3f);
        Assert.Equal("比赛结束", dialog.titleText.text);
        // Slopes is filled on the app's side, so every read takes its lock; the slopes must arrive
        // in the order 0.06, -0.06, then 0.
        Assert.True(UnityHost.RunUntil(() => { lock (app.Slopes) return app.Slopes.Count > 2; }, 5));
        lock (app.Slopes) Assert.Equal(new[] { "{\"slope\":0.06}", "{\"slope\":-0.06}", "{\"slope\":0}" }, app.Slopes);

        manager.dashboard.exitBtn.onClick.Invoke();
        Assert.True(dialog.restartBtn.gameObject.activeSelf);
        // After the match ends the dialog offers restart, which hides the dialog and rebuilds the
        // racer list with Ana alone, since Cy stays an observer.
        dialog.restartBtn.onClick.Invoke();
        Assert.False(dialog.gameObject.activeSelf);
        Assert.True(UnityHost.RunUntil(() => judge.RacerList.Count == 1, 5));
        Ride("54 90 200 140");
        Assert.Equal(new[] { "5", "4", "3", "2", "1" }, Countdown(manager));
        UnityHost.Run(21f);
        Assert.Equal(EMatchState.Finished, judge.MatchState);
        // 54 km/h is 15 m/s, so the same 300 m takes about 20 s.
        Assert.InRange(Rider("Ana").raceTime, 19.8f, 20.4f);
        Assert.True(dialog.gameObject.activeSelf);
        Assert.Equal("Ana|54|54|90|90|200|200|140|140", string.Join("|", new[] { "usernameText", "maxSpeedText", "avgSpeedText", "maxCadText", "avgCadText",
            "maxPowerText", "avgPowerText", "maxHeartText", "avgHeartText" }.Select(f => Text(dialog, f))));
    }

    [Fact]
    public void PointsRaceRanksByDistanceFollowsTheLeaderFinishesOnLapsAndRestarts()
    {
        Race(4, 2, "Ana:1", "Bo:1");
        MatchManager manager = GameObject.Find("GameManager").GetComponent<MatchManager>();
        // In match type 4 the race waits for the start button, so 3 s of riding before it is
        // pressed leaves the distance at 0.
        Assert.True(manager.startGameBtn.gameObject.activeSelf);
        Ride("30 70 120 110;40 85 180 130");
        UnityHost.Run(3f);
        Assert.Equal(0f, Rider("Ana").distance);
        manager.startGameBtn.onClick.Invoke();
        Assert.Equal(new[] { "5", "4", "3", "2", "1" }, Countdown(manager));
        UnityHost.Run(25f);

        GamePlayer ana = Rider("Ana"), bo = Rider("Bo");
        // Bo rides 40 km/h against Ana's 30, so Bo leads the racing order, heads the top rank and
        // takes the camera. The nearby rows sit 84 units apart.
        Assert.Equal(new[] { bo, ana }, judge.RacingPlayerList);
        Assert.Equal("Bo ", manager.topRankCtrl.GetComponentsInChildren<TopRankItem2>()[0].nameText.text);
        Assert.Equal(new[] { 0f, -84f }, new[] { bo, ana }.Select(p => p.nearbyItem.anchoredPosition.y));
        Assert.Same(bo, judge.MainPlayer);
        Assert.Same(bo.transform, GameObject.Find("Main Camera").GetComponent<BikeCamera>().target);
        Assert.True(bo.beacon.localPosition.x > ana.beacon.localPosition.x);

        UnityHost.Run(55f);
        Assert.Equal(new[] { bo, ana }, judge.FinishedPlayerList);
        Assert.True(judge.FinishedPlayerList.All(p => p.CurrentLoop == 2));
        Assert.Equal(EMatchState.Finished, judge.MatchState);
        UnityHost.Run(1.1f);
        // Two loops of about 300 m: Bo at 40 km/h, about 11.1 m/s, needs about 54 s, and Ana at 30
        // km/h, about 8.3 m/s, needs about 72 s, both within the 80 s run.
        Assert.Equal(new[] { "Bo 00:00:54", "Ana 00:01:12" }, manager.topRankCtrl.GetComponentsInChildren<TopRankItem2>().Select(r => r.nameText.text + r.raceTimeTextCmp.text));
        Assert.True(manager.gameResultDialog.gameObject.activeSelf);
        Assert.Equal("No.2", Text(manager.gameResultDialog, "rankText"));

        // Restarting returns the match to Waiting and places new player objects, so the old Ana is
        // gone from PlayerList and the new one starts at distance 0.
        manager.gameResultDialog.restartBtn.onClick.Invoke();
        Assert.Equal(EMatchState.Waiting, judge.MatchState);
        Assert.True(UnityHost.RunUntil(() => judge.RacerList.Count == 2, 5));
        Assert.DoesNotContain(ana, judge.PlayerList);
        Assert.True(manager.startGameBtn.gameObject.activeSelf);
        Assert.Equal(0f, Rider("Ana").distance);
    }

    // CheckPlayerFinished on a rider placed without a device: types 1 and 4 on laps, 3 on distance, any other
    // type at once on a track that isn't circular; a finished rider is counted once.
    [Fact]
    public void RidersFinishByTheRulesOfTheMatchType()
    {
        // With no entries expected, the scene places no devices, and the only player is the one
        // added directly below.
        typeof(GameDataManager).GetProperty("EntryPlayerCount").SetValue(GameDataManager.Instance, 0);
        SceneManager.LoadScene(1);
        UnityHost.Step(0.02f);
        GamePlayer player = new GamePlayer { user = new RankUser { nickname = "Ana" }, RoleType = RoleType.Player };
        judge.AddOfflinePlayer(player);
        // Each call sets the match type with 2 loops and 500 miles, clears the finished list, and
        // puts the player back in Started with the given loop and distance, so every case is
        // checked from the same start.
        Func<int, bool, int, float, bool> finished = (type, circular, loop, distance) =>
        {
            GameDataManager.Instance.MatchInfo = new MatchInfo { matchType = type, matchLoop = 2, matchMiles = 500 };
            judge.IsCircular = circular;
            judge.FinishedPlayerList.Clear();
            player.MatchState = EMatchState.Started;
            player.CurrentLoop = loop;
            player.user.distance = distance;
            return judge.CheckPlayerFinished(player);
        };
        // Lap types ignore distance: 900 on loop 1 is not finished, while loop 2 at distance 0 is.
        foreach (int type in new[] { 1, 4 })
        {
            Assert.False(finished(type, false, 1, 900));
            Assert.True(finished(type, true, 2, 0));
        }
        // Type 3 finishes on distance alone, once it reaches matchMiles: 499 is short of 500, 500
        // is enough, and the loop count does not matter.
        Assert.False(finished(3, false, 5, 499));
        Assert.True(finished(3, true, 0, 500));
        // Other types on a track that is not circular finish at once, while on a circular track
        // even loop 9 and distance 9000 do not finish.
        Assert.True(finished(0, false, 0, 0));
        Assert.True(finished(2, false, 0, 0));
        Assert.False(finished(0, true, 9, 9000));

        // The second check without clearing still returns true, yet the player appears in
        // FinishedPlayerList only once.
        Assert.True(finished(4, false, 2, 0));
        Assert.True(judge.CheckPlayerFinished(player));
        Assert.Equal(new[] { player }, judge.FinishedPlayerList);
        Assert.Equal(EMatchState.Finished, player.MatchState);
    }
}
