using System;
using System.Collections.Generic;
using DorvoMex.Race;
using EvdeDor.Entites;
using UnityEngine;

namespace DorvoMex.Player
{
    /// <summary>
    /// The host rider of the online match types (1, 2, 3): rides its bike like OfflinePlayer and
    /// holds the game server session at GameDataManager's ServerIP and ServerPort. It logs in as
    /// ReadyScene does, hands the server's messages to MatchJudge as NetworkPlayerEventArgs, and
    /// sends the host's requests. JSON replies come in ResponseData; a failed entry's status goes
    /// on as a NetworkState value. Once a second it sends its ride as CMD_GM_GAME_DATA, and its
    /// result as CMD_3D_GAME_FINISHED once MatchJudge finds it finished.
    /// </summary>
    public class NetworkPlayer : PlayerBehaviour
    {
        public GamePlayer Player { get; set; }

        protected NetworkAgent agent;
        private int sessionId;

        protected override void Start()
        {
            base.Start();
            agent = new NetworkAgent();
            agent.ACKDataHandler = Login;
            agent.GameEntryHandler = packet => {
                ResponseData<EntryGameData> entry = JsonUtility.FromJson<ResponseData<EntryGameData>>(packet.Content);
                if (entry.status != 1) {
                    Forward(new NetworkPlayerEventArgs(NetworkAgentAction.NetworkState, entry.status));
                    return;
                }
                GameDataManager.getInstance().MatchInfo = entry.data.matchInfo;
                Forward(new NetworkPlayerEventArgs(NetworkAgentAction.Entry, entry.data.playerList));
            };
            agent.GameGMEntryHandler = packet => Forward(new NetworkPlayerEventArgs(NetworkAgentAction.GMEntry, Data<RankUser>(packet)));
            agent.SpawnPlayerHandler = packet => Forward(new NetworkPlayerEventArgs(NetworkAgentAction.Spawn, Data<RankUser>(packet)));
            agent.PlayerOfflineHandler = packet => Forward(new NetworkPlayerEventArgs(NetworkAgentAction.Offline, Data<Game3DData>(packet)));
            agent.GameGMExitHandler = agent.PlayerOfflineHandler.Invoke;
            agent.GameStartHandler = packet => Forward(new NetworkPlayerEventArgs(NetworkAgentAction.Start));
            agent.GameStopHandler = packet => Forward(new NetworkPlayerEventArgs(NetworkAgentAction.Stop));
            agent.GameRestartHandler = packet => Forward(new NetworkPlayerEventArgs(NetworkAgentAction.Restart));
            agent.GameLoopFinishedHandler = packet => Forward(new NetworkPlayerEventArgs(NetworkAgentAction.LoopFinished));
            agent.GameLoopRankHandler = packet => Forward(new NetworkPlayerEventArgs(NetworkAgentAction.LoopRank));
            agent.GameDataHandler = data => Forward(new NetworkPlayerEventArgs(NetworkAgentAction.Data, data));
            agent.NetwokrStateHandler = packet => Forward(new NetworkPlayerEventArgs(NetworkAgentAction.NetworkState, NetPackage.readInt32(packet.ByteData, 0)));
            agent.GameRecordsHandler = packet => Forward(new NetworkPlayerEventArgs(NetworkAgentAction.Records, Data<List<FinalRankUser>>(packet)));
            // The rank handlers read the host's RankList, not the event's list.
            agent.MatchRealtimeRankHandler = packet => {
                Player.RankList = Data<List<FinalRankUser>>(packet);
                Forward(new NetworkPlayerEventArgs(NetworkAgentAction.Rank, Player.RankList));
            };
            // Two big-endian longs, Unix milliseconds: the match time and the server's clock.
            agent.GameSyncTimeHandler = packet => {
                GameDataManager.getInstance().MatchTime = DateTimeOffset.FromUnixTimeMilliseconds(NetPackage.readInt64(packet.ByteData, 0)).LocalDateTime;
                GameDataManager.getInstance().FixedSeconds = (int)(NetPackage.readInt64(packet.ByteData, 8) - DateTimeOffset.Now.ToUnixTimeMilliseconds());
            };
            if (bike != null) {
                InvokeRepeating("SendGameData", 1f, 1f);
            }
            agent.ConnectToServer(GameDataManager.getInstance().ServerIP, GameDataManager.getInstance().ServerPort);
        }

        /// <summary>
        /// Server messages are handled here, on Unity's main loop.
        /// </summary>
        void Update()
        {
            agent.Update();
            if (bike != null) {
                int laps = Player.CurrentLoop;
                Slope(Player);
                Ride(Player);
                if (Finished(Player, Player.CurrentLoop > laps)) {
                    NetPackage package = NewPackage(MessageType.CMD_3D_GAME_FINISHED);
                    package.Content = JsonUtility.ToJson(Player.user);
                    Send(package);
                }
            }
        }

        /// <summary>
        /// Asks MatchJudge whether a racing rider has finished: at each lap, and at any time in a
        /// distance race (type 3). True once, when the rider finishes.
        /// </summary>
        internal static bool Finished(GamePlayer player, bool lap)
        {
            return player.MatchState == EMatchState.Started && (lap || GameDataManager.getInstance().MatchInfo.matchType == 3)
                && MatchJudge.Instance.CheckPlayerFinished(player);
        }

        /// <summary>
        /// The 76-byte layout NetworkAgent reads; bytes 52-59 carry the send time, 72-75 are spare.
        /// </summary>
        void SendGameData()
        {
            byte[] bytes = new byte[76];
            int at = NetPackage.writeInt32(Player.user.userId, bytes, 0);
            at = NetPackage.writeFloat(Player.speed, bytes, at);
            at = NetPackage.writeFloat(Player.cadence, bytes, at);
            at = NetPackage.writeFloat(Player.raceTime, bytes, at);
            at = NetPackage.writeFloat(Player.distance, bytes, at);
            foreach (Vector3 v in new[] { transform.position, transform.forward }) {
                at = NetPackage.writeFloat(v.x, bytes, at);
                at = NetPackage.writeFloat(v.y, bytes, at);
                at = NetPackage.writeFloat(v.z, bytes, at);
            }
            at = NetPackage.writeInt32(Player.currentWaypointIndex, bytes, at);
            at = NetPackage.writeInt32(0, bytes, at);
            at = NetPackage.writeInt64(DateTimeOffset.Now.ToUnixTimeMilliseconds(), bytes, at);
            at = NetPackage.writeFloat(Player.raceTime, bytes, at);
            at = NetPackage.writeInt32(Player.user.heart, bytes, at);
            NetPackage.writeInt32(Player.user.power, bytes, at);
            NetPackage package = NewPackage(MessageType.CMD_GM_GAME_DATA);
            package.ByteData = bytes;
            Send(package);
        }

        void OnDestroy()
        {
            agent.NetworkManager.Close();
        }

        private static T Data<T>(NetPackage packet)
        {
            return JsonUtility.FromJson<ResponseData<T>>(packet.Content).data;
        }

        private void Forward(NetworkPlayerEventArgs args)
        {
            MatchJudge.Instance.NetworkPlayer_NetworkPlayerEvent(this, args);
        }

        /// <summary>
        /// The server's ACK opens the session; the entry request is the one ReadyScene sends.
        /// </summary>
        private void Login(NetPackage ack)
        {
            sessionId = ack.SessionId;
            GameDataManager.getInstance().SessionID = sessionId;
            Game3DDataReq req = new Game3DDataReq() { MatchId = GameDataManager.getInstance().MatchID };
            NetPackage package = NewPackage(MessageType.CMD_3D_GAME_ENTRY);
            package.Content = JsonUtility.ToJson(req);
            Send(package);
        }

        /// <summary>
        /// The countdown runs when the server's Start comes back.
        /// </summary>
        public void StartMatch()
        {
            SendMatchRequest(MessageType.CMD_GM_GAME_BEGIN);
        }

        /// <summary>
        /// The server's Restart reply makes MatchJudge restart.
        /// </summary>
        public void RestartGame()
        {
            SendMatchRequest(MessageType.CMD_GM_GAME_RESTART);
        }

        public void ParkWeekRank()
        {
            SendMatchRequest(MessageType.CMD_3D_GAME_RANK);
        }

        public void PlayerParkRecords()
        {
            SendMatchRequest(MessageType.CMD_3D_GAME_RECORDS);
        }

        /// <summary>
        /// The match id goes in the payload as a 4-byte integer, as in ReadyScene.startRace.
        /// </summary>
        private void SendMatchRequest(MessageType type)
        {
            NetPackage package = NewPackage(type);
            package.ByteData = new byte[4];
            NetPackage.writeInt32(GameDataManager.getInstance().MatchID, package.ByteData, 0);
            Send(package);
        }

        private NetPackage NewPackage(MessageType type)
        {
            NetPackage package = new NetPackage();
            package.Header = 0xBD;
            package.SessionId = sessionId;
            package.MessageId = DateTime.Now.Millisecond;
            package.MessageType = (short)type;
            package.UserId = Player.user.userId;
            return package;
        }

        private void Send(NetPackage package)
        {
            package.populateNetPackage();
            agent.NetworkManager.SendServerMessage(package.netPackageBytes());
        }
    }

    /// <summary>
    /// The observer host of the online match types: no bike, the same server session and requests
    /// as NetworkPlayer.
    /// </summary>
    public class ObViewPlayer : NetworkPlayer
    {
    }
}
