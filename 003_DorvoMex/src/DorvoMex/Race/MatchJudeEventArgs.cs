using System;
using System.Collections.Generic;
using EvdeDor.Entites;

namespace DorvoMex.Race
{
	/// <summary>
	/// Init is 0, the default; the server's game status uses the same numbers.
	/// </summary>
	public enum EMatchState
	{
		Init = 0,
		Waiting = 1,
		Started = 2,
		Finished = 3
	}

	public enum MatchJudeAction
	{
		HostPlayerInited,
		HostPlayerDeviceConnected,
		AppendPlayers,
		ChangeMainPlayer,
		Inited,
		Start,
		StartCounter,
		CounterFinished,
		PlayerMatchFinished,
		MatchFinished,
		RestartGame,
		NetworkState,
		UpdatePlayerParkRecords,
		UpdateParkWeekRank
	}

	/// <summary>
	/// Each constructor fills only its own payload and leaves the rest at their defaults.
	/// </summary>
	public class MatchJudeEventArgs : EventArgs
	{
		public MatchJudeEventArgs(MatchJudeAction action)
		{
			this.Action = action;
		}
		public MatchJudeEventArgs(MatchJudeAction action, GamePlayer player)
		{
			this.Action = action;
			this.Player = player;
		}
		public MatchJudeEventArgs(MatchJudeAction action, int state)
		{
			this.Action = action;
			this.NetworkState = state;
		}
		public MatchJudeEventArgs(MatchJudeAction action, List<FinalRankUser> records)
		{
			this.Action = action;
			this.Records = records;
		}
		public MatchJudeAction Action { get; set; }
		public GamePlayer Player { get; set; }
		public int NetworkState { get; set; }
		public List<FinalRankUser> Records { get; set; }
	}
}
