using System;
using System.Collections.Generic;

namespace EvdeDor.Entites
{
	/// <summary>
	/// matchType: 0 single, 1 online match, 2 park, 3 distance race, 4 offline multi-player;
	/// startModel: 1 timed start, 2 started by the user userId; gameStatus uses EMatchState's numbers.
	/// </summary>
	[Serializable]
	public class MatchInfo
	{
		public int matchId;
		public int matchType;
		public int matchLoop;
		public float matchMiles;
		public int gameStatus;
		public int startModel;
		public int userId;
		public string name;
		public string mapThumb;
	}

	/// <summary>
	/// Payload of client packet type 1: the match setup and the rider.
	/// </summary>
	[Serializable]
	public class MessageData
	{
		public int matchId;
		public int matchLoop;
		public float matchMiles;
		public int matchType;
		public int roleType;
		public RankUser user;
		public int[] devices;
	}

	/// <summary>
	/// Body of the server's CMD_3D_GAME_ENTRY reply.
	/// </summary>
	[Serializable]
	public class EntryGameData
	{
		public List<RankUser> playerList;
		public MatchInfo matchInfo;
	}

	[Serializable]
	public class NoticeData
	{
		public string content;
	}

	/// <summary>
	/// Game server reply: status 1 is success.
	/// </summary>
	[Serializable]
	public class ResponseData<T>
	{
		public int status;
		public T data;
	}

	[Serializable]
	public class HttpResponse<T>
	{
		public T data;
	}
}
