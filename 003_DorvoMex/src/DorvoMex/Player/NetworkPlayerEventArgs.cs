/*
 * Carries a network agent action plus one payload, chosen by constructor overload: final ranking,
 * live player list, single player, numeric state or 3D game data. Only the payload that matches
 * the constructor used is set, and the others stay null or zero. Listeners should therefore read
 * the field that fits Action.
 */
using EvdeDor.Entites;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DorvoMex.Player
{
    public class NetworkPlayerEventArgs : EventArgs
    {
        public NetworkPlayerEventArgs(NetworkAgentAction action)
        {
            this.Action = action;
        }
        public NetworkPlayerEventArgs(NetworkAgentAction action, List<FinalRankUser> players)
        {
            this.Action = action;
            this.RankList = players;
        }
        public NetworkPlayerEventArgs(NetworkAgentAction action, List<RankUser> players)
        {
            this.Action = action;
            this.PlayerList = players;
        }
        public NetworkPlayerEventArgs(NetworkAgentAction action, RankUser player)
        {
            this.Action = action;
            this.Player = player;
        }
        /// <summary>
        /// NetworkState here is a plain int, unlike the NetworkState-typed State in
        /// DeviceViewEventArgs.
        /// </summary>
        public NetworkPlayerEventArgs(NetworkAgentAction action, int state)
        {
            this.Action = action;
            this.NetworkState = state;
        }
        public NetworkPlayerEventArgs(NetworkAgentAction action, Game3DData data)
        {
            this.Action = action;
            this.Data = data;
        }
        public NetworkAgentAction Action { get; set; }
        public List<FinalRankUser> RankList { get; set; }
        public RankUser Player { get; set; }
        public int NetworkState { get; set; }
        public List<RankUser> PlayerList { get; set; }

        public Game3DData Data { get; set; }
    }
}
