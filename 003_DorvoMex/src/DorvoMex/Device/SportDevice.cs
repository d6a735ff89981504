/*
 * Wraps a SocketHelper connection to a local device server and turns its callbacks into
 * DeviceEventArgs events. Socket callbacks only enqueue state changes and data packets. Update,
 * called by the owner, drains the queue and raises DeviceConnection on the calling thread, so
 * subscribers see events in arrival order. DeviceManager.CreateDevice is the factory for new
 * instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using RacingGameKit;
using RacingGameKit.Helpers;
using EvdeDor.Entites;

namespace DorvoMex.Device
{
    public class SportDevice
    {

        private int deviceType = 0;

        private SocketHelper socketHelper;

        public SportDevice()
        {
            socketHelper = new SocketHelper();
            socketHelper.ReciviedEvent += OnClientReceivedEvent;
        }

        private NetworkState ClientState { get; set; }

        public event EventHandler<DeviceEventArgs> DeviceConnection;

        private Queue<DeviceEventArgs> packtQueue = new Queue<DeviceEventArgs>();

        ~SportDevice()
        {
            socketHelper.ReciviedEvent -= OnClientReceivedEvent;
        }
        //connect device server
        public void Connect()
        {
            // Uses a fixed endpoint on the same machine; connection state arrives later through
            // OnClientReceivedEvent.
            socketHelper.connect("127.0.0.1", 8721);
        }
        //close connection
        public void Disconnect()
        {

            socketHelper.Closed();
        }
        //received the event 
        public void OnClientReceivedEvent(object sender, SocketHelper.SocketCustomEventArgs args)
        {
            // STATE also updates ClientState before queuing; any other DataType is ignored.
            switch (args.DataType)
            {
                case DataType.STATE:
                    ClientState = args.State;
                    packtQueue.Enqueue(new DeviceEventArgs(ClientState));
                    break;
                case DataType.DATA:
                    packtQueue.Enqueue(new DeviceEventArgs(args.Data));
                    break;
            }

        }

        protected virtual void onRaiseReceivedEvent(DeviceEventArgs args)
        {
            EventHandler<DeviceEventArgs> handler = DeviceConnection;
            // With no subscribers the event is skipped, but Update has already dequeued it, so it
            // is lost.
            if (handler != null && args != null)
            {
                handler(this, args);
            }
        }
        int loopIndex;
        public void Update()
        {

            // Raises at most 10 queued events per call; any surplus waits for later calls.
            loopIndex = 0;
            while (loopIndex < 10)
            {
                if (packtQueue.Count > 0)
                {
                    onRaiseReceivedEvent(packtQueue.Dequeue());
                }
                else
                {
                    break;
                }

                loopIndex++;
            }


        }
        public void SendMessage(ClientPacket packet)
        {
            socketHelper.SendMessage(packet.netPackageBytes());

        }
    }

    public class DeviceEventArgs : EventArgs
    {
        public DeviceEventArgs(NetworkState state)
        {
            State = state;
            Action = DeviceAction.STATE;
        }
        public DeviceEventArgs(ClientPacket data)
        {
            Data = data;
            Action = DeviceAction.DATA;
        }
        public NetworkState State { get; set; }
        public ClientPacket Data { get; set; }

        public DeviceAction Action { get; set; }
    }

    public class DeviceManager
    {

        public DeviceManager()
        {

        }

        /// <summary>
        /// Returns a new, unconnected SportDevice on each call; the caller must call Connect and
        /// keep calling Update.
        /// </summary>
        public static SportDevice CreateDevice()
        {

            return new SportDevice();
       
              

        }


    }
}
