/*
 * Turns server traffic from a NetworkManager into calls on per-message handlers. Events come in
 * through OnNetworkManagerEvent, and handleServer only enqueues them while holding a lock on the
 * queue. Update later drains the queue, and handlePacket routes each packet by MessageType to the
 * matching delegate. Connection state changes are wrapped as packets of type CMD_NETWORK_STATE, so
 * they travel through the same queue in order with the data. Every handler starts as a no-op, and
 * callers assign only the ones they need through the properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using EvdeDor.Entites;
using EvdeDor;

/// <summary> 
/// 作为Server与Client进行数据交互
/// </summary> 
public class NetworkAgent:System.Object
{
	/*************需要在调用AgentEvent时传递的参数 ****************/
	public event EventHandler<NetworkAgentEventArgs>AgentEvent;

    /// <summary>
    /// Creates its own NetworkManager with new, so it does not share the instance returned by
    /// NetworkManager.getInstance; it subscribes before any connection is made.
    /// </summary>
    public NetworkAgent()
    {
        NetworkManager = new NetworkManager();
        NetworkManager.ReceiviedEvent += OnNetworkManagerEvent;
        // Each handler defaults to an empty lambda, so handlePacket can invoke it without a null
        // check when nothing has been assigned.
        networkStateHandler = (packet) =>
        {
            return;
        };

        ackDataHandler = (packet) =>
        {
            return;
        };

        gameStartHandler = (packet) =>
        {
            return;
        };

        gameStopHandler = (packet) =>
        {
            return;
        };

        gameEntryHandler = (packet) =>
        {
            return;
        };

        gameExitHandler = (packet) =>
        {
            return;
        };

        gameGMExitHandler = (packet) =>
        {
            return;
        };

        gameFinishedHandler = (packet) =>
        {
            return;
        };

        gameDataHandler = (data) =>
        {
            return;
        };

        spawnPlayerHandler = (packet) =>
        {
            return;
        };

        gameSyncTimeHandler = (packet) =>
        {
            return;
        };

        playerOfflineHandler=(packet)=> 
        {
            return;
        };

        playerRankListHandler=(packet)=> 
        {
            return;
        };

        gameLoopFinishedHandler=(packet)=>
        {
            return;
        };

        gameLoopRankHandler = (packet)=>
        {
            return;
        };

        gameRecordsHandler=(packet)=> 
        {
            return;
        };

        gameRestartHandler=(packet)=> 
        {
            return;
        };

        gameGMEntryHandler = (packet) =>
        {
            return;
        };

        matchRealtimeRankHandler = (packet) =>
        {
            return;
        };
    }

	/// <summary>
	/// Each property below reads or replaces one handler; assigning replaces the previous delegate
	/// rather than adding to it.
	/// </summary>
	public EvdeDor.Entites.NetworkStateHandlerDelegate NetwokrStateHandler {
		get { 
			return networkStateHandler;
		}

		set { networkStateHandler = value; }
	}

	public EvdeDor.Entites.ACKDataHandlerDelegate ACKDataHandler {
		get { 
			return ackDataHandler;
		}
		
		set { ackDataHandler = value; }
	}

	public EvdeDor.Entites.GameStartHandlerDelegate GameStartHandler {
		get { 
			return gameStartHandler;
		}
		
		set { gameStartHandler = value; }
	}

	public EvdeDor.Entites.GameStopHandlerDelegate GameStopHandler {
		get { 
			return gameStopHandler;
		}
		
		set { gameStopHandler = value; }
	}

	public EvdeDor.Entites.GameExitHandlerDelegate GameExitHandler {
		get { 
			return gameExitHandler;
		}
		
		set { gameExitHandler = value; }
	}

	public EvdeDor.Entites.GameGMExitHandlerDelegate GameGMExitHandler {
		get { 
			return gameGMExitHandler;
		}
		
		set { gameGMExitHandler = value; }
	}

	public EvdeDor.Entites.PlayerOfflineHandlerDelegate PlayerOfflineHandler
	{
		get { 
			return playerOfflineHandler;
		}
		
		set { playerOfflineHandler = value; }
	}

	public EvdeDor.Entites.GameFinishedHandlerDelegate GameFinishedHandler {
		get { 
			return gameFinishedHandler;
		}
		
		set { gameFinishedHandler = value; }
	}

	

	public EvdeDor.Entites.GameEntryHandlerDelegate GameEntryHandler {
		get { 
			return gameEntryHandler;
		}
		
		set { gameEntryHandler = value; }
	}

	public EvdeDor.Entites.PlayerRankListHandlerDelegate PlayerRankListHandler {
		get { 
			return playerRankListHandler;
		}
		
		set { playerRankListHandler = value; }
	}

	public EvdeDor.Entites.SpawnPlayerHandlerDelegate SpawnPlayerHandler {
		get { 
			return spawnPlayerHandler;
		}
		
		set { spawnPlayerHandler = value; }
	}

	public EvdeDor.Entites.GameSyncTimeHandlerDelegate GameSyncTimeHandler {
		get { 
			return gameSyncTimeHandler;
		}
		
		set { gameSyncTimeHandler = value; }
	}
	
	public EvdeDor.Entites.GameRestartHandlerDelegate GameRestartHandler {
		get { 
			return gameRestartHandler;
		}
		
		set { gameRestartHandler = value; }
	}
	
	public EvdeDor.Entites.GameLoopRankHandlerDelegate GameLoopRankHandler {
		get {
			return gameLoopRankHandler;
		}
		
		set {
			gameLoopRankHandler = value;
		}
	}
	
	public EvdeDor.Entites.GameLoopFinishedHandlerDelegate GameLoopFinishedHandler {
		get {
			return gameLoopFinishedHandler;
		}
		
		set {
			gameLoopFinishedHandler = value;
		}
	}
	
	public EvdeDor.Entites.GameRecordsHandlerDelegate GameRecordsHandler {
		get {
			return gameRecordsHandler;
		}
		
		set {
			gameRecordsHandler = value;
		}
	}

    public EvdeDor.Entites.GameDataHandlerDelegate GameDataHandler
    {
        get { return gameDataHandler; }
        set { gameDataHandler = value; }
    }

    /// <summary>
    /// Uses the same delegate type as GameEntryHandler, so one game-entry method can also serve
    /// CMD_GM_GAME_READY packets.
    /// </summary>
    public EvdeDor.Entites.GameEntryHandlerDelegate GameGMEntryHandler
    {
        get
        {
            return gameGMEntryHandler;
        }
        set
        {
            gameGMEntryHandler = value;
        }
    }

    public EvdeDor.Entites.MatchRealtimeRankHandlerDelegate MatchRealtimeRankHandler
    {
        get { return matchRealtimeRankHandler; }
        set { matchRealtimeRankHandler = value; }
    }
    
    // 处理来自client的数据集合
    private Queue<NetPackage>packtQueue=new Queue<NetPackage>();

    private EvdeDor.Entites.NetworkStateHandlerDelegate networkStateHandler;

	private EvdeDor.Entites.ACKDataHandlerDelegate ackDataHandler;

	private EvdeDor.Entites.GameStartHandlerDelegate gameStartHandler;

	private EvdeDor.Entites.GameStopHandlerDelegate gameStopHandler;

	private EvdeDor.Entites.GameEntryHandlerDelegate gameEntryHandler;

	private EvdeDor.Entites.GameExitHandlerDelegate gameExitHandler;

	private EvdeDor.Entites.GameGMExitHandlerDelegate gameGMExitHandler;

	private EvdeDor.Entites.GameFinishedHandlerDelegate gameFinishedHandler;

	private EvdeDor.Entites.GameDataHandlerDelegate gameDataHandler;

	private EvdeDor.Entites.SpawnPlayerHandlerDelegate spawnPlayerHandler;

	private EvdeDor.Entites.GameSyncTimeHandlerDelegate gameSyncTimeHandler;

	private EvdeDor.Entites.PlayerOfflineHandlerDelegate playerOfflineHandler;

	private EvdeDor.Entites.PlayerRankListHandlerDelegate playerRankListHandler;
	
	private EvdeDor.Entites.GameLoopFinishedHandlerDelegate gameLoopFinishedHandler;

	private EvdeDor.Entites.GameLoopRankHandlerDelegate gameLoopRankHandler;

	private EvdeDor.Entites.GameRecordsHandlerDelegate gameRecordsHandler;

	private EvdeDor.Entites.GameRestartHandlerDelegate gameRestartHandler;

	private EvdeDor.Entites.GameEntryHandlerDelegate gameGMEntryHandler;

	private EvdeDor.Entites.MatchRealtimeRankHandlerDelegate matchRealtimeRankHandler;

	/// <summary>
	/// Counts the packets handled in the current Update call and is reset to 0 at the start of each
	/// call.
	/// </summary>
	private int loopIndex = 0;
	/// <summary>
	/// One instance is reused for every CMD_GM_GAME_DATA packet, so a handler that keeps the
	/// reference will see its fields overwritten by the next packet.
	/// </summary>
	Game3DData recievedGameData=new Game3DData();

	private string serverIP="203.0.113.10";
	private int serverPort=8084;
	// 测试端口
	private int matchPort=8084, parkPort=8085;
	
	/***********属性**************/
	public NetworkManager NetworkManager { get; set; }
	
	// 在Server接收到来自Client有数据时调用
	public void Update ()
	{
		// Handlers run while the lock is held, so handleServer cannot enqueue until this call
		// returns. At most 10000 packets are handled per call, and any remainder waits for the
		// next call.
		lock (packtQueue) {
			loopIndex = 0;
			while (loopIndex < 10000) {

				if(packtQueue.Count > 0) {
					handlePacket (packtQueue.Dequeue());
				} else {
					// An empty queue ends the call early.
					break;
				}
				loopIndex++;
			}
		}


	}

	/// <summary>
	/// Goes through ServerConnect, the GameNetwork side of NetworkManager, not ClientConnect; the
	/// ip and port parameters hide the fields of the same names.
	/// </summary>
	public void ConnectToServer(string serverIP,int serverPort)
    {
        NetworkManager.ServerConnect(serverIP, serverPort);
	}

	/***********  事件处理方法 ***********/

	public void handlePacket(NetPackage packet)
	{
		// Message types with no case here are dropped without any handler being called.
		switch (packet.MessageType) {
    	case (int)MessageType.CMD_GM_ACK://接收完成确认
		    ackDataHandler(packet);
		    break;
        case (int)MessageType.CMD_3D_GAME_ENTRY: //接受进入游戏
            gameEntryHandler(packet);
            break;
        case (int)MessageType.CMD_GM_GAME_READY:
            gameGMEntryHandler(packet);
            break;
        case (int)MessageType.CMD_GM_GAME_DATA:
            // Reads a fixed layout of 4-byte fields: userId at 0, speed 4, cadence 8, raceTime 12,
            // distance 16, position 20 to 31, forward 32 to 43, wayPointIndex 44 and
            // wayManagerIndex 48. Then 8 bytes are skipped, a second raceTime sits at 60, heart at
            // 64 and power at 68, for 72 bytes in all.
            int offset = 0;
            recievedGameData.userId = NetPackage.readInt32(packet.ByteData,offset);
            offset += 4;
            recievedGameData.speed = NetPackage.readFloat(packet.ByteData, offset);
            offset += 4;
            recievedGameData.cadence = NetPackage.readFloat(packet.ByteData, offset);
            offset += 4;
            recievedGameData.raceTime = NetPackage.readFloat(packet.ByteData, offset);
            offset += 4;
            recievedGameData.distance = NetPackage.readFloat(packet.ByteData, offset);
            offset += 4;
            recievedGameData.position = new Vector3(
                NetPackage.readFloat(packet.ByteData, offset),
                NetPackage.readFloat(packet.ByteData, offset + 4),
                NetPackage.readFloat(packet.ByteData, offset + 8));
            offset += 12;
            recievedGameData.forward = new Vector3(
                NetPackage.readFloat(packet.ByteData, offset),
                NetPackage.readFloat(packet.ByteData, offset + 4),
                NetPackage.readFloat(packet.ByteData, offset + 8));
            offset += 12;
            recievedGameData.wayPointIndex = NetPackage.readInt32(packet.ByteData, offset);
            offset += 4;
            recievedGameData.wayManagerIndex = NetPackage.readInt32(packet.ByteData, offset);
            offset += 4;
            offset += 8; // 2个int用于描述keyframeID字段，现在暂时用这两个字段代替
            // This read replaces the raceTime taken at offset 12, so the handler sees the value
            // stored at offset 60.
            recievedGameData.raceTime = NetPackage.readFloat(packet.ByteData, offset);
            offset += 4;
            recievedGameData.heart = NetPackage.readInt32(packet.ByteData, offset);
            offset += 4;
            recievedGameData.power = NetPackage.readInt32(packet.ByteData, offset);
            offset += 4;

            // The handler receives the shared Game3DData, not the packet.
            gameDataHandler(recievedGameData);
            break;
        case (int)MessageType.CMD_GM_GAME_START://游戏开始
            gameStartHandler(packet);
            break;
        case (int)MessageType.CMD_GM_GAME_STOP://游戏暂停
            gameStopHandler(packet);
            break;
        case (int)MessageType.CMD_3D_GAME_EXIT://接受退出游戏
            gameExitHandler(packet);
            break;
        case (int)MessageType.CMD_GM_GAME_EXIT://接受退出游戏
            gameGMExitHandler(packet);
            break;
        case (int)MessageType.CMD_GM_GAME_OFFLINE://玩家下线
            playerOfflineHandler(packet);
            break;
        case (int)MessageType.CMD_3D_GAME_FINISHED: //游戏到终点
            gameFinishedHandler(packet);
            break;
        case (int)MessageType.CMD_3D_GAME_RANK_LIST: //最后获取游戏玩家排名列表
            playerRankListHandler(packet);
            break;
        case (int)MessageType.CMD_GM_GAME_SPAWN: //游戏玩家初始化
            spawnPlayerHandler(packet);
            break;
        // Accepted, but no handler is called for it.
        case (int)MessageType.CMD_GM_GAME_REFRESH_PLAYERS: // 游戏复制一号位玩家的数据然后分开curve开始走
            break;
        case (int)MessageType.CMD_3D_GAME_SYNC_TIME: // 游戏时间进行同步，现在是开始延后1秒进行
            gameSyncTimeHandler(packet);
            break;
        case (int)MessageType.CMD_GM_GAME_RESTART: // 游戏实时排名以及时间等重置
            gameRestartHandler(packet);
            break;
        case (int)MessageType.CMD_3D_GAME_RANK: //调取比赛实时排名榜的数据
            
            matchRealtimeRankHandler(packet);
            break;
        case (int)MessageType.CMD_GM_GAME_LOOP_RANK:// 调取环赛排行榜数据
            gameLoopRankHandler(packet);
            break;
        case (int)MessageType.CMD_3D_GAME_LOOP_FINISHED://环赛完成（可能半途中放弃）
            gameLoopFinishedHandler(packet);
            break;
        case (int)MessageType.CMD_3D_GAME_RECORDS://比赛战绩
            gameRecordsHandler(packet);
            break;
        case (int)MessageType.CMD_NETWORK_STATE://网络状态相关处理
            // Reached both by the state packets built in handleServer and by any server packet of
            // this type.
            networkStateHandler(packet);
            break;
        }
    }

	public void handleServer(NetworkManager.NetworkManagerEventArgs args)
    {
        // STATE and DATA both end up on the same queue, so state changes and data reach their
        // handlers in arrival order.
        switch (args.DataType)
        {
            case DataType.STATE:
                NetPackage packet = new NetPackage();
                packet.MessageType = (short)MessageType.CMD_NETWORK_STATE;// 网络的连接状态
                packet.ByteData = new byte[4];
                // The NetworkState, cast to int, fills the four bytes starting at offset 0.
                NetPackage.writeInt32((int)args.NetworkState, packet.ByteData, 0);
                lock (packtQueue)
                {
                    packtQueue.Enqueue(packet);
                }
                break;
            case DataType.DATA:
                // 存储Client提过来的分包数据，告知NetworkAgent前台有数据
                // 然后再在 NetworkAgent Update中处理接收的数据
                try
                {
                    // Only the enqueue happens here; the packet is handled when Update next drains
                    // the queue.
                    lock(packtQueue){
					    packtQueue.Enqueue (args.ServerPacket);
                    }
                }catch(Exception ex){
					Debug.Log(ex.Message);
				}
                break;
        }

	}

    /// <summary>
    /// Subscribed in the constructor to NetworkManager.ReceiviedEvent.
    /// </summary>
    public void OnNetworkManagerEvent(object sender, NetworkManager.NetworkManagerEventArgs args)
    {
        // Events tagged CLIENT are ignored, so only the GameNetwork side reaches the queue.
        switch (args.DataFrom)
        {
            case DataFrom.CLIENT:
                break;
            case DataFrom.SERVER:
                handleServer(args);
                break;
        }
    }

    private void OnRaiseEvent(NetworkAgentEventArgs args)
    {
		// Raises AgentEvent only when there is a subscriber and args is non-null; a null args is
		// dropped instead of passed on.
		if (AgentEvent != null && args != null)
        {
			AgentEvent(this, args);
        }
    }
}

public class NetworkAgentEventArgs:EventArgs
{
	/// <summary>
	/// Each constructor fills one payload and leaves the other null, so which payload is set
	/// depends on the constructor used.
	/// </summary>
	public NetworkAgentEventArgs(NetworkAgentAction action,Game3DData data)
	{
		RecievedData = data;
		Action = action;
	}

    public NetworkAgentEventArgs(NetworkAgentAction action, NetPackage pack)
    {
        NetPackage = pack;
        Action = action;
    }

	#region properties

    public Game3DData RecievedData { get; set; }
    public NetPackage NetPackage { get; set; }
    public NetworkAgentAction Action { get; set; }

	#endregion
}
