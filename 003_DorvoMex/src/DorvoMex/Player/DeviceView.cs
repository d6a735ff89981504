/*
 * Bridges a player's device connection to the game. Start subscribes to the device's connection
 * events and then connects, Update ticks the device each frame, and OnDestroy disconnects,
 * unsubscribes and clears the device. Incoming data packets are handled by type: type 1 sets up
 * the match info, server port and player role, and type 2 copies speed, cadence, power and heart
 * values onto the player. Each handled case is raised again as a DeviceViewEvent. ChangeSlop sends
 * the player's slope out to the device. Player must be assigned before Start runs, since every
 * method reaches through Player.device.
 */
using EvdeDor.Entites;
using System;
using DorvoMex.Device;
using UnityEngine;

namespace DorvoMex.Player
{
    public class DeviceView : MonoBehaviour
    {
        /// <summary>
        /// Used as ServerPort when matchType is not 2; parkPort is used when it is 2.
        /// </summary>
        private int matchPort = 8084;
        private int parkPort = 8085;
        public string ServerIP = "127.0.0.1";
        /// <summary>
        /// Every ChangeSlop call reuses this one packet instance, so its fields are overwritten
        /// each time.
        /// </summary>
        private ClientPacket package = new ClientPacket();
        public GamePlayer Player { get; set; }
        public event EventHandler<DeviceViewEventArgs> DeviceViewEvent;
        void Start()
        {
            // Subscribing before Connect means events raised by Connect itself reach the handler.
            Player.device.DeviceConnection += Device_DeviceConnection;
            Player.device.Connect();
        }




        private void Device_DeviceConnection(object sender, DeviceEventArgs args)
        {

            // Actions other than STATE and DATA are ignored, and packet types other than 1 and 2
            // are dropped without an event.
            switch (args.Action)
            {
                case DeviceAction.STATE:
                    OnRaiseEvent(new DeviceViewEventArgs(DeviceViewEventAction.State));
                    break;
                case DeviceAction.DATA:
                    try
                    {
                        ClientPacket packet = args.Data;
                        if (packet.type == 1)
                        {
                            MessageData data = JsonUtility.FromJson<MessageData>(packet.data);
                            
                                // Match setup runs once; later type 1 packets still refresh the
                                // user and role and raise Inited but keep the first match.
                                if (!GameDataManager.getInstance().IsMatchInited)
                                {
                                    GameDataManager.getInstance().MatchID = data.matchId;
                                    MatchInfo matchInfo = new MatchInfo();
                                    matchInfo.matchLoop = data.matchLoop;
                                    matchInfo.matchMiles = data.matchMiles;
                                    matchInfo.matchType = data.matchType;
                                    matchInfo.matchId = data.matchId;
                                    GameDataManager.getInstance().MatchInfo = matchInfo;
                                    GameDataManager.getInstance().IsMatchInited = true;
                                    
                                    
                                    
                                    // A match ID of 0 leaves ServerPort unchanged. Otherwise
                                    // matchType 2 picks 8085 and any other type picks 8084.
                                    if (data.matchId != 0)
                                    {
                                        if (data.matchType == 2)
                                        {
                                            GameDataManager.getInstance().ServerPort = parkPort;
                                        }
                                        else
                                        {
                                            GameDataManager.getInstance().ServerPort = matchPort;
                                        }

                                        Debug.Log("++++++++++++++++++++ server port: " + GameDataManager.Instance.ServerPort);
                                    }
                                }
                           
                            // Any roleType other than 1, including 0, makes the player an
                            // observer.
                            if (data.roleType == 1) {
                                Player.RoleType = RoleType.Player;
                                Player.IsObserver = false;
                            } else {
                                Player.RoleType = RoleType.Observer;
                                Player.IsObserver = true;
                            }
                            Player.user = data.user;
                            // The device list arrives beside the user object in the message, so it
                            // is attached after user is replaced.
                            Player.user.devices = data.devices;
                            OnRaiseEvent(new DeviceViewEventArgs(DeviceViewEventAction.Inited));
                            data = null;
                        }

                        else if (packet.type == 2)
                        {
                            SPD data = JsonUtility.FromJson<SPD>(packet.data);
                            Player.updatedData.speed = data.speed;
                            Player.updatedData.cadence = data.cadence;
                            Player.updatedData.power = data.power;
                            Player.updatedData.heart = data.heart;
                            OnRaiseEvent(new DeviceViewEventArgs(DeviceViewEventAction.DeviceData));
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.Log(e.StackTrace);
                    }
                    break;

            }
        }
        void Update()
        {
            // Passes Unity's per-frame tick on to the device.
            Player.device.Update();
        }

        void OnDestroy()
        {
            Player.device.Disconnect();
            Player.device.DeviceConnection -= Device_DeviceConnection;
           
            // After this, Update or ChangeSlop on this component would hit a null Player.device.
            Player.device = null;
            Debug.Log("DeviceView OnDestroy");
        }

        protected void OnRaiseEvent(DeviceViewEventArgs args)
        {
            // With no subscribers the event is null, so the call does nothing.
            if (DeviceViewEvent != null)
                DeviceViewEvent(this, args);
        }

        /**
         * 切换坡度时需要加上对应的包头
         * */
        public void  ChangeSlop()
        {
            package.head = 189;
            package.type = 3;
            // Example: a Slop of 5 gives {"slope":5}, which is 11 characters, so length becomes 11
            // plus HeaderLength.
            string data = "{\"slope\":" + Player.Slop + "}";
            package.data = data;
            package.length = data.Length + ClientPacket.HeaderLength;
            Player.device.SendMessage(package);
        }
    }
}
