using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DorvoMex.Example;
using EvdeDor.Entites;
using Newtonsoft.Json.Linq;
using Servers;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

// The lobby scene as the example builds it, against the companion app (8721) and the game server (8080) stand-ins.
public class LobbyTests : IDisposable
{
    readonly WebServer web = new WebServer(Path.Combine(Scenes.Folder, "www"), 18092);
    CompanionApp app;
    GameServer server;
    // Cy, another rider, on a session of its own.
    readonly ServerRider cy = new ServerRider(3);

    public LobbyTests()
    {
        UnityHost.ResetWorld();
        Scenes.Web = web.Url;
        Scenes.Register();
        GameDataManager data = GameDataManager.getInstance();
        // The chained assignment zeroes both ids, so a match or session left by the previous test
        // cannot leak into this one.
        data.MatchID = data.SessionID = 0;
        data.CurrentPlayer = null;
        data.MatchInfo = null;
    }

    public void Dispose()
    {
        UnityHost.ResetWorld();
        // NetworkManager is a singleton that outlives the test; closing it here is what lets the
        // next test assert a NOCONNECT link at the start.
        NetworkManager.getInstance().Close();
        cy.Close();
        if (app != null) app.Dispose();
        if (server != null) server.Dispose();
        web.Dispose();
    }

    /// <summary>
    /// Only the game server gets a match id other than 7; the companion app always reports 7, so
    /// passing 8 makes the two disagree and the lobby's entry fails. Json.NET accepts the
    /// single-quoted JSON.
    /// </summary>
    JObject Config(int serverMatch = 7)
    {
        return JObject.Parse(@"{ 'match': { 'matchId': " + serverMatch + @", 'matchType': 1, 'matchLoop': 2, 'matchMiles': 5.0, 'gameStatus': 0,
            'startModel': 2, 'userId': 1, 'name': 'Lakeside loop', 'mapThumb': '" + web.Url + @"maps/lakeside.png' },
          'users': [ { 'userId': 1, 'nickname': 'Ana', 'roleType': 1, 'devices': [1] }, { 'userId': 2, 'nickname': 'Bo', 'roleType': 1, 'devices': [0] },
                     { 'userId': 3, 'nickname': 'Cy', 'roleType': 1, 'devices': [1] } ],
          'notices': [ 'Ride two loops.', 'Water at the bridge.' ] }");
    }

    void StartServers(bool companion = true, int serverMatch = 7)
    {
        server = new GameServer(Config(serverMatch), 8080);
        // The lobby's notice request to the web server is answered by the game server's Notice
        // handler.
        web.Routes["/bikegame/index.php"] = server.Notice;
        // With companion false, no app listens on 8721 until the test starts one itself.
        if (companion) app = new CompanionApp(Config(), 8721);
    }

    ReadyScene Lobby()
    {
        SceneManager.LoadScene(2);
        UnityHost.Step(0.02f);
        return GameObject.Find("Canvas").GetComponent<ReadyScene>();
    }

    static List<string> Names()
    {
        Transform list = GameObject.Find("PlayerList").transform;
        // Names are read in the child order of PlayerList, taking the first Text under each entry,
        // so the order is part of what is checked.
        return Enumerable.Range(0, list.childCount).Select(i => list.GetChild(i).GetComponentInChildren<Text>().text).ToList();
    }


    void CyEnters()
    {
        cy.ServerConnect("127.0.0.1", 8080);
        cy.Gets(MessageType.CMD_GM_ACK);
        // The server's ACK is taken first; then the loop waits up to 5 s for Cy's own link state
        // to show CONNECTED before the entry request for match 7 is sent, and a reply status of 1
        // shows the entry was accepted.
        Assert.True(SpinWait.SpinUntil(() => cy.ServerState == NetworkState.CONNECTED, 5000));
        cy.Sends(MessageType.CMD_3D_GAME_ENTRY, Encoding.UTF8.GetBytes("{\"MatchId\":7}"));
        Assert.Equal(1, (int)JObject.Parse(cy.Gets(MessageType.CMD_3D_GAME_ENTRY).Content)["status"]);
    }

    [Fact]
    public void JoiningListsTheRidersThenTheNoticeAndRidersLeaveTheList()
    {
        StartServers();
        CyEnters();
        Lobby();
        // Cy entered before the lobby loaded, so Cy is listed ahead of Ana, the rider the
        // companion app supplies.
        Assert.True(UnityHost.RunUntil(() => Names().Count == 2));
        Assert.Equal(new[] { "Cy", "Ana" }, Names());
        Assert.Equal("Ana", GameDataManager.getInstance().CurrentPlayer.nickname);
        Assert.Equal(7, GameDataManager.getInstance().MatchID);
        Assert.Equal("Lakeside loop", GameObject.Find("MatchTitle").GetComponent<Text>().text);
        Assert.True(UnityHost.RunUntil(() => GameObject.Find("Map").GetComponent<Image>().sprite != null));
        Assert.Equal(32, GameObject.Find("Map").GetComponent<Image>().sprite.texture.width);

        cy.Close();
        Assert.True(UnityHost.RunUntil(() => Names().Count == 1));
        Assert.Equal(new[] { "Ana" }, Names());

        // After 3 s the loading animation is on, the loading bar is gone, and the bulletin shows
        // the first of the config's notices.
        UnityHost.Run(3f);
        Assert.True(GameObject.Find("Loading").GetComponent<Animator>().GetBool("anim"));
        Assert.Null(GameObject.Find("LoadingBar"));
        Assert.True(UnityHost.RunUntil(() => GameObject.Find("BulletIn").GetComponent<Text>().text == "Ride two loops."));
    }

    [Fact]
    public void AFailedEntryClosesTheServerLinkAndStartStaysDisabledButEntryGameEnters()
    {
        StartServers(serverMatch: 8);
        ReadyScene ready = Lobby();
        // MatchID 7 comes from the companion app, while the server, set to match 8, rejects the
        // entry, which leaves the server link at NOCONNECT.
        Assert.True(UnityHost.RunUntil(() => GameDataManager.getInstance().MatchID == 7 && NetworkManager.getInstance().ServerState == NetworkState.NOCONNECT));
        UnityHost.Run(0.1f);
        Assert.Empty(Names());
        // With no server entry, startGame leaves the lobby in place, while entryGame still loads
        // build index 1.
        ready.startGame();
        UnityHost.Step(0.02f);
        Assert.Equal("lobby-v2", SceneManager.GetActiveScene().name);
        ready.entryGame();
        UnityHost.Step(0.02f);
        Assert.Equal(1, SceneManager.GetActiveScene().buildIndex);
    }

    [Fact]
    public void StartBeginsTheMatchAndTheServersStartLoadsTheRace()
    {
        StartServers();
        CyEnters();
        Lobby();
        Assert.True(UnityHost.RunUntil(() => Names().Count == 2));
        GameObject.Find("MatchBegin").GetComponent<Button>().onClick.Invoke();
        // Pressing MatchBegin sends a game-start message that reaches Cy, and its first int is
        // match id 7.
        Assert.Equal(7, NetPackage.readInt32(cy.Gets(MessageType.CMD_GM_GAME_START).ByteData, 0));
        UnityHost.Step(0.02f);
        Assert.Equal(1, SceneManager.GetActiveScene().buildIndex);

        // A second lobby, Bo's: Cy begins, the server's start takes Bo to the race.
        UnityHost.ResetWorld();
        Scenes.Register();
        NetworkManager.getInstance().Close();
        Lobby();
        Assert.True(UnityHost.RunUntil(() => Names().Contains("Bo")));
        // The four bytes give match id 7 with the high byte first, matching how the start message
        // above is read.
        cy.Sends(MessageType.CMD_GM_GAME_BEGIN, new byte[] { 0, 0, 0, 7 });
        Assert.True(UnityHost.RunUntil(() => SceneManager.GetActiveScene().buildIndex == 1));
    }

    [Fact]
    public void ClientMessageConnectsTheCompanionAppOnceReconnectsAfreshAndCloseMeQuits()
    {
        StartServers(companion: false);
        CyEnters();
        ReadyScene ready = Lobby();
        Assert.Equal(NetworkState.NOCONNECT, NetworkManager.getInstance().ClientState);
        app = new CompanionApp(Config(), 8721);
        // An empty address leaves the client link untouched, still at NOCONNECT.
        ready.clientMessage("");
        Assert.Equal(NetworkState.NOCONNECT, NetworkManager.getInstance().ClientState);
        ready.clientMessage("127.0.0.1");
        Assert.True(UnityHost.RunUntil(() => Names().Count > 0));
        // A condition that is never true simply runs 0.3 s; the list must still hold exactly two
        // names afterwards, so the app's rider is listed only once.
        UnityHost.RunUntil(() => false, 0.3f);
        Assert.Equal(new[] { "Cy", "Ana" }, Names());
        UnityHost.Run(3f);
        Assert.Empty(UnityHost.Errors);

        // Again while connected, to an address with no app: Ana's old session closes and the list empties; then the
        // list starts afresh with the app's next rider.
        ready.clientMessage("127.0.0.9");
        // Reconnecting while connected ends Ana's session on the server, and Cy receives the exit
        // message carrying user id 1.
        Assert.Equal(1, cy.Gets(MessageType.CMD_GM_GAME_EXIT).UserId);
        Assert.True(UnityHost.RunUntil(() => Names().Count == 0));
        ready.clientMessage("127.0.0.1");
        // The app supplies a new rider on the fresh connection, Bo this time, who replaces Ana in
        // the list.
        Assert.True(UnityHost.RunUntil(() => Names().Contains("Bo")));
        UnityHost.RunUntil(() => false, 0.3f);
        Assert.Equal(new[] { "Cy", "Bo" }, Names());

        // The Android path is not available in this host, so ConnectToClient throws.
        Assert.Throws<AndroidJavaException>(() => ready.ConnectToClient());
        // closeMe quits the application and leaves both links at NOCONNECT.
        ready.closeMe();
        Assert.True(UnityHost.QuitCalled);
        Assert.Equal(NetworkState.NOCONNECT, NetworkManager.getInstance().ClientState);
        Assert.Equal(NetworkState.NOCONNECT, NetworkManager.getInstance().ServerState);
    }
}
