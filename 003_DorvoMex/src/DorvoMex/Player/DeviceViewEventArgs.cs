/*
 * Carries a device view action. Only the two-argument constructor sets a network state; with the
 * one-argument constructor, State keeps its default.
 */
using EvdeDor.Entites;
using System;
using UnityEngine;

namespace DorvoMex.Player
{
    public class DeviceViewEventArgs : EventArgs
    {

        public DeviceViewEventArgs(DeviceViewEventAction action)
        {
            this.Action = action;
        }
        public DeviceViewEventArgs(DeviceViewEventAction action, NetworkState state)
        {
            this.Action = action;
            this.State = state;
        }
        public DeviceViewEventAction Action { get; set; }
        public NetworkState State { get; set; }
    }
}
