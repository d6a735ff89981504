/*
 * Runs the waiting room before a race. initGame shows the loading panel and calls initData, which
 * subscribes to NetworkManager events and connects to a local client link. A type 1 packet on that
 * link stores the match id and player, then the game server link is opened. The server's CONNECTED
 * state and its messages mostly set flags (inited, updateTitle, RefreshPlayerList, gameStarted).
 * Update and FixedUpdate turn those flags into UI work: finishing the loading animation, fetching
 * the notice, showing the title, map and waiting players, and loading scene 1 when the race
 * starts.
 */
using ProgressBar;
using EvdeDor.Entites;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;


public class ReadyScene :MonoBehaviour
{

    /// <summary>
    /// Panel shown during setup; its Animator gets "anim" set true once the game server has
    /// connected and three more seconds have passed.
    /// </summary>
    public Transform loading;
    public Transform loadingBar;
    /// <summary>
    /// Radial bar advanced in steps: 5 at setup, 40 on subscribing, 65 when the client link
    /// connects, 50 on the client's type 1 packet, and 100 just before it is destroyed.
    /// </summary>
    private ProgressRadialBehaviour radiaBehaviour;

    /// <summary>
    /// Filled from the entry notice and trimmed on exit or offline messages; emptied when
    /// clientMessage sets up again.
    /// </summary>
    private List<RankUser> waitingPlayers = new List<RankUser>();

    /// <summary>
    /// Gate for startGame: true after an entry notice with status 1, false after one with any other
    /// status.
    /// </summary>
    private bool entryGameBtnEnable = false;

    /// <summary>
    /// Set by the network handlers and consumed by showPlayerList on the next FixedUpdate.
    /// </summary>
    private bool RefreshPlayerList;
    private PlayerListController playerListController;

    public RectTransform playerListPanel;
    public RectTransform matchTitleObj;
    public RectTransform matchBeginObj;
    public RectTransform mapObj;

    /// <summary>
    /// Local client link endpoint; clientIP is replaced by clientMessage.
    /// </summary>
    private string clientIP = "127.0.0.1";
    private int clientPort = 8721;
    // The game server (port 8080) and the notice API on its web server.
    public string serverIP = "192.168.1.2";
    public string noticeServer = "http://192.168.1.2/bikegame/";

    /// <summary>
    /// Set when the game server connects; Update clears it and starts initCompleted once for each
    /// time it is set.
    /// </summary>
    private bool inited = false;
    /// <summary>
    /// Set by an accepted entry notice so that Update shows the match name and loads the map image.
    /// </summary>
    private bool updateTitle = false;
    private bool updateTime = false;
    /// <summary>
    /// Set by the game start message; Update then loads scene 1.
    /// </summary>
    private bool gameStarted = false;
    public bool PC = false;

    void Start ()
    {
        initGame();
    }

    // Update is called once per frame
    void Update()
    {
        if (inited)
        {
            inited = false;
            StartCoroutine(initCompleted());
            
        }
        if (updateTime)
        {
            updateTime = false;
        }
        if (updateTitle)
        {
            updateTitle = false;
            // Reads the MatchInfo stored by the same entry notice that set updateTitle.
            Text titleText = matchTitleObj.GetComponent<Text>();
            titleText.text = GameDataManager.getInstance().MatchInfo.name;
            StartCoroutine(loadImage(GameDataManager.getInstance().MatchInfo.mapThumb));
        }
        if (gameStarted)
        {
            gameStarted = false;
            SceneManager.LoadScene(1);
        }
    }

    /// <summary>
    /// Polls the refresh flag once per physics step rather than once per frame.
    /// </summary>
    void FixedUpdate()
    {
        showPlayerList();

    }

    /// <summary>
    /// Without this the NetworkManager singleton would keep calling this handler after the scene is
    /// gone.
    /// </summary>
    void OnDestroy()
    {
        NetworkManager.getInstance().ReceiviedEvent -= OnNetworkManagerEvent;
    }

    void initGame()
    {
        loading.gameObject.SetActive(true);

        // Once loading has ended the bar is gone, and a setup run again goes on without it.
        if (loadingBar != null)
            radiaBehaviour = loadingBar.GetComponent<ProgressRadialBehaviour>();
        if (radiaBehaviour != null)
            radiaBehaviour.Value = 5;

        // Cached so showPlayerList can rebuild rows; playerListPanel must carry a
        // PlayerListController.
        playerListController = playerListPanel.GetComponent<PlayerListController>();

        initData();

    }

    /// <summary>
    /// Loads scene 1 with no gate, unlike startGame.
    /// </summary>
    public void entryGame()
    {
        SceneManager.LoadScene(1);
    }

    /// <summary>
    /// Does nothing until entryGameBtnEnable is true. Sends the begin request only while the
    /// match's gameStatus is 0, then loads scene 1 whether or not a request was sent.
    /// </summary>
    public void startGame()
    {
        if (!entryGameBtnEnable)
        {
            return;
        }

        if(GameDataManager.getInstance().MatchInfo.gameStatus ==0)
        {
            startRace();
        }

        SceneManager.LoadScene(1);
    }

    IEnumerator initCompleted()
    {

        // The three-second wait runs before the bar reaches 100 and the loading animation starts.
        yield return new WaitForSeconds(3);

        if (radiaBehaviour != null)
            radiaBehaviour.Value = 100;

        Animator anim = loading.GetComponent<Animator>();
        anim.SetBool("anim", true);

        // The progress bar is destroyed, so radiaBehaviour is null afterwards and later progress
        // updates skip it.
        if (radiaBehaviour != null)
            Destroy(radiaBehaviour.gameObject);
        radiaBehaviour = null;
        
        // The notice request needs MatchID, which the client link stored before the server
        // connected.
        StartCoroutine(loadBullet());
    }

    /// <summary>
    /// Rebuilds the displayed list from scratch, so removals and a cleared list show up too.
    /// </summary>
    public void showPlayerList()
    {
        if (RefreshPlayerList )
        {
            RefreshPlayerList = false;

            playerListController.removeAllObj();
            playerListController.addItems(waitingPlayers);

        }

    }



    /// <summary>
    /// Closes the network links before quitting the application.
    /// </summary>
    public void closeMe()
    {
        NetworkManager.getInstance().Close();
        Application.Quit();
        
    }

    void initData()
    {

        // Subscribe before connecting so the first connection state event is not missed; once only,
        // though clientMessage runs this again.
        NetworkManager.getInstance().ReceiviedEvent -= OnNetworkManagerEvent;
        NetworkManager.getInstance().ReceiviedEvent += OnNetworkManagerEvent;

        if (radiaBehaviour != null)
            radiaBehaviour.Value = 40;

        // Connecting comes last, after the progress value has been set.
        connectToClient();

    }

    void connectToClient()
    {
        // The client link's type 1 packet is what leads on to the game server connection.
        NetworkManager.getInstance().ClientConnect(clientIP, clientPort);
    }

    void connectToServer()
    {
        NetworkManager.getInstance().ServerConnect(serverIP, 8080);
    }



    /// <summary>
    /// Routes by source; events from any other source are ignored.
    /// </summary>
    public void OnNetworkManagerEvent(object sender, NetworkManager.NetworkManagerEventArgs args)
    {

        switch (args.DataFrom)
        {
            case DataFrom.CLIENT:

                handleClient(args);

                break;

            case DataFrom.SERVER:

                handleServer(args);

                break;

        }

    }

    public void handleClient(NetworkManager.NetworkManagerEventArgs args)
    {

        // STATE only tracks progress. For DATA, packet type 1 carries JSON MessageData, type 2 is
        // accepted but does nothing, and other types are ignored.
        switch (args.DataType)
        {
            case DataType.STATE:
                if (args.NetworkState == NetworkState.CONNECTED)
                {
                    if (radiaBehaviour != null)
                        radiaBehaviour.Value = 65;
                }
                break;

            case DataType.DATA:
                try
                {
                    ClientPacket clientPacket = args.ClientPacket;

                    if (clientPacket.type == 1)
                    {

                        MessageData message = JsonUtility.FromJson<MessageData>(clientPacket.data);

                        GameDataManager.getInstance().MatchID = message.matchId;
                        GameDataManager.getInstance().CurrentPlayer = message.user;

                        if (radiaBehaviour != null)
                            radiaBehaviour.Value = 50;

                        // Opened only after CurrentPlayer is set, since the server's ACK reply
                        // reads its userId.
                        connectToServer();

                    }
                    else if (clientPacket.type == 2)
                    {

                   

                    }

                }
                catch (Exception e)
                {
                    // Bad JSON or a missing field is logged with its stack trace, and the packet
                    // is dropped.
                    Debug.Log(e.StackTrace);
                }
                break;
        }

    }




    public void handleServer(NetworkManager.NetworkManagerEventArgs args)
    {

        switch (args.DataType)
        {
            case DataType.STATE:
                // Only CONNECTED is handled; other states leave the screen as it is.
                if (args.NetworkState == NetworkState.CONNECTED)
                {
                    inited = true;
                }
                break;

            case DataType.DATA:
            {
                try
                {
              
                    switch ((MessageType)args.ServerPacket.MessageType)
                    {
                        //服务器进行登录验证  
                        case MessageType.CMD_GM_ACK:
                     
                            // Login acknowledgement: the reply is a CMD_3D_GAME_ENTRY package that
                            // echoes the server's header and session id. It carries the match id
                            // as JSON, with zero speed, cadence and steer. MessageId is the
                            // current millisecond, 0 to 999.
                            NetPackage package = new NetPackage();

                            package.Header = args.ServerPacket.Header;
                            package.SessionId = args.ServerPacket.SessionId;
                            package.MessageId = DateTime.Now.Millisecond;
                            package.MessageType = (int)MessageType.CMD_3D_GAME_ENTRY;

                            package.UserId = GameDataManager.getInstance().CurrentPlayer.userId;

                            // Kept for startRace, which builds its package outside this handler.
                            GameDataManager.getInstance().SessionID = args.ServerPacket.SessionId;
                            Game3DDataReq gamedata = new Game3DDataReq()
                            {
                                MatchId = GameDataManager.getInstance().MatchID,
                                Speed = 0,
                                Cadence = 0,
                                Steer = 0
                            };
            
                            package.Content = JsonUtility.ToJson(gamedata);
                            package.populateNetPackage();

                            NetworkManager.getInstance().SendServerMessage(package.netPackageBytes());

                            break;
                        // Received and ignored.
                        case MessageType.CMD_GM_GAME_ENTRY:

                            break;
                        case MessageType.CMD_3D_GAME_ENTRY:
                            // 收到进入比赛的通知
                            ResponseData<EntryGameData> entryData = JsonUtility.FromJson<ResponseData<EntryGameData>>(args.ServerPacket.Content);
                            if (entryData != null)
                            {
                                // Any status other than 1 disables the start button, closes the
                                // links and leaves the handler without touching the list.
                                if (entryData.status != 1)
                                {
                                    entryGameBtnEnable = false;
                                    NetworkManager.getInstance().Close();
                                    return;
                                }

                                // Every listed player is added as a clone, the current player
                                // included, since status is 1 here. A second notice appends again,
                                // because the list is only cleared by clientMessage.
                                foreach (RankUser user in entryData.data.playerList)
                                {
                                    if (user.userId == GameDataManager.getInstance().CurrentPlayer.userId)
                                    {
                                        if (entryData.status == 1)
                                        {
                                            waitingPlayers.Add(user.Clone() as RankUser);
                                        }
                                    }
                                    else
                                    {
                                        waitingPlayers.Add(user.Clone() as RankUser);
                                    }
                                }
                        
                                // Read later by Update for the title and map, and by startGame for
                                // gameStatus.
                                GameDataManager.getInstance().MatchInfo = entryData.data.matchInfo;

                                RefreshPlayerList = true;
                                entryGameBtnEnable = true;

                                updateTitle = true;
                            }
                            break;

                        case MessageType.CMD_GM_GAME_START:
                            // 比赛开始，欢迎进入比赛
                            gameStarted = true;

                            break;

                        case MessageType.CMD_GM_GAME_EXIT:
                        case MessageType.CMD_GM_GAME_OFFLINE:
                            // Both messages carry the leaving player's id in data.userId.
                            ResponseData<Game3DData> game3DData =null;
                            game3DData = JsonUtility.FromJson<ResponseData<Game3DData>>(args.ServerPacket.Content);

                            RankUser removeMe = null;
                            // Only the first entry with that id is removed; an id not in the list
                            // changes nothing and triggers no refresh.
                            foreach(RankUser u in waitingPlayers)
                            {
                                if(u.userId == game3DData.data.userId)
                                {
                                    removeMe = u;
                                    break;
                                }
                            }
                            if (removeMe != null)
                            {
                                waitingPlayers.Remove(removeMe);
                                RefreshPlayerList = true;
                            }
                            break;

                    }
                }
                catch (Exception e)
                {
                        // A parse failure here also skips any flags the matching case would have
                        // set.
                        Debug.Log("json parse error:" + e.Message);
                }
            }
                break;
        }
    }

    /// <summary>
    /// Sends CMD_GM_GAME_BEGIN with a fixed header, the session id saved from the ACK, and the
    /// match id as a four-byte payload.
    /// </summary>
    public void startRace()
    {
        NetPackage package = new NetPackage();

        package.Header = 0xBD;
        package.SessionId = GameDataManager.getInstance().SessionID;
        package.MessageId = DateTime.Now.Millisecond;
        package.MessageType = (int)MessageType.CMD_GM_GAME_BEGIN;
        package.UserId = GameDataManager.getInstance().CurrentPlayer.userId;

        byte[] matchIdBytes = new byte[4];
        // Writes MatchID at offset 0 of the four-byte buffer, using NetPackage's own byte order.
        NetPackage.writeInt32(GameDataManager.getInstance().MatchID, matchIdBytes, 0);

        package.ByteData = matchIdBytes;
        package.populateNetPackage();

        NetworkManager.getInstance().SendServerMessage(package.netPackageBytes());
    }



    /// <summary>
    /// On success the sprite covers the whole downloaded texture with a centred pivot; on error the
    /// map image is left unchanged.
    /// </summary>
    IEnumerator loadImage(string url)
    {
        WWW www = new WWW(url);
        yield return www;

        if (www.isDone && string.IsNullOrEmpty(www.error))
        {
            Sprite mapSprite = Sprite.Create(www.texture, new Rect(0, 0, www.texture.width, www.texture.height), new Vector2(0.5f, 0.5f));
            Image image = mapObj.GetComponent<Image>();
            image.sprite = mapSprite;
        }
    }

    IEnumerator loadBullet()
    {
        // The match id is appended as the match_id query value of the notice endpoint.
        WWW www = new WWW(noticeServer + "index.php?t=getMatchNotice&match_id=" + GameDataManager.getInstance().MatchID);

        yield return www;

        if (www.isDone)
        {
       
            try
            {
               
                Debug.Log(www.text);
                // Expects a JSON body whose data is a list of notices; only the first notice's
                // content is shown.
                HttpResponse<List<NoticeData>> data = JsonUtility.FromJson<HttpResponse<List<NoticeData>>>(www.text);

           

                // If no object named "BulletIn" exists, the lookup fails and the exception is
                // caught and logged below.
                RectTransform bulletInText = GameObject.Find("BulletIn").transform as RectTransform;

                Text te = bulletInText.GetComponent<Text>();

                // An empty list leaves the notice text as it was.
                if (data.data.Count > 0)
                {
                    te.text = data.data[0].content;
                }
                

              

            }
            catch (Exception e)
            {
                Debug.Log(e.Message);
            }

         }
    }

    /// <summary>
    /// Android only: asks the current Unity activity to run its StartActivity method through the
    /// Java bridge.
    /// </summary>
    public void ConnectToClient()
    {
        using (AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
        {
            using (AndroidJavaObject jo = jc.GetStatic<AndroidJavaObject>("currentActivity"))
            {

                jo.Call("StartActivity");

            }

        }
    }

    /// <summary>
    /// Called with the companion app address; an empty value is ignored, otherwise both links are
    /// closed and setup runs again with the new IP and an empty waiting list.
    /// </summary>
    public void clientMessage(String parameterString)
    {
        if (!string.IsNullOrEmpty(parameterString))
        {
       
            clientIP = parameterString;

            NetworkManager.getInstance().Close();
            waitingPlayers.Clear();
            // The flag makes FixedUpdate clear the displayed rows straight away.
            RefreshPlayerList = true;
            initGame();
        }
    }

}
