using System;

namespace DorvoMex.Player
{
	/// <summary>
	/// roleType 1 from the companion app is Player, anything else Observer. Player is the default, so
	/// the remote riders MatchJudge makes from the server's data are riders.
	/// </summary>
	public enum RoleType
	{
		Player = 0,
		Observer = 1
	}

	public enum DeviceViewEventAction
	{
		State,
		Inited,
		DeviceData
	}

	public enum PlayerEventAction
	{
		Inited,
		LoopFinished
	}

	public class PlayerEventArgs : EventArgs
	{
		public PlayerEventArgs(PlayerEventAction action)
		{
			this.Action = action;
		}
		public PlayerEventAction Action { get; set; }
	}
}
