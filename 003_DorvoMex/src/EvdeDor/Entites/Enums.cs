namespace EvdeDor.Entites
{
	/// <summary>
	/// Game server command ids (NetPackage.MessageType is a short). CMD_NETWORK_STATE is the
	/// type NetworkAgent gives the packets it makes from a connection state change.
	/// </summary>
	public enum MessageType : short
	{
		CMD_NETWORK_STATE = -1,
		CMD_GM_ACK = 1,
		CMD_GM_GAME_ENTRY = 2,
		CMD_GM_GAME_READY = 3,
		CMD_GM_GAME_BEGIN = 4,
		CMD_GM_GAME_START = 5,
		CMD_GM_GAME_STOP = 6,
		CMD_GM_GAME_EXIT = 7,
		CMD_GM_GAME_OFFLINE = 8,
		CMD_GM_GAME_DATA = 9,
		CMD_GM_GAME_SPAWN = 10,
		CMD_GM_GAME_REFRESH_PLAYERS = 11,
		CMD_GM_GAME_RESTART = 12,
		CMD_GM_GAME_LOOP_RANK = 13,
		CMD_3D_GAME_ENTRY = 101,
		CMD_3D_GAME_EXIT = 102,
		CMD_3D_GAME_FINISHED = 103,
		CMD_3D_GAME_RANK_LIST = 104,
		CMD_3D_GAME_SYNC_TIME = 105,
		CMD_3D_GAME_RANK = 106,
		CMD_3D_GAME_LOOP_FINISHED = 107,
		CMD_3D_GAME_RECORDS = 108
	}

	public enum NetworkState
	{
		NOCONNECT,
		CONNECTED,
		DISCONNECTED,
		LOSTCONNECTED
	}

	public enum DataType
	{
		STATE,
		DATA
	}

	public enum DataFrom
	{
		CLIENT,
		SERVER
	}

	public enum UserOnlineStatus
	{
		Offline,
		Online
	}

	public enum NetworkAgentAction
	{
		Spawn,
		GMEntry,
		Entry,
		Offline,
		Start,
		Stop,
		Data,
		LoopFinished,
		LoopRank,
		NetworkState,
		Records,
		Restart,
		Rank
	}
}
