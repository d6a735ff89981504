using System;
using UnityEngine;

namespace EvdeDor.Entites
{
	/// <summary>
	/// One rider's live state; CMD_GM_GAME_DATA carries it in binary (see NetworkAgent.handlePacket).
	/// </summary>
	[Serializable]
	public class Game3DData
	{
		public int userId;
		public float speed;
		public float cadence;
		public float steer;
		public float raceTime;
		public float distance;
		public Vector3 position;
		public Vector3 forward;
		public int wayPointIndex;
		public int wayManagerIndex;
		public int heart;
		public int power;
		public long sendTime;
	}

	/// <summary>
	/// The join request; JSON keys are the field names.
	/// </summary>
	[Serializable]
	public class Game3DDataReq
	{
		public int MatchId;
		public float Speed;
		public float Cadence;
		public float Steer;
	}

	/// <summary>
	/// Payload of client packet type 2: live ride data from the device.
	/// </summary>
	[Serializable]
	public class SPD
	{
		public float speed;
		public float cadence;
		public int power;
		public int heart;
	}

	[Serializable]
	public class GameData
	{
		public float speed;
		public float cadence;
		public int power;
		public int heart;
		public long time;
	}
}
