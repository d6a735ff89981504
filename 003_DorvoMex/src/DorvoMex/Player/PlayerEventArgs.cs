using System;

namespace DorvoMex.Player
{
	/// <summary>
	/// roleType 1 from the companion app is Player, anything else Observer.
	/// </summary>
	public enum RoleType
	{
		Observer = 0,
		Player = 1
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
