using System.Collections;
using System.Collections.Generic;
using DorvoMex.Device;
using DorvoMex.Player;
using DorvoMex.Race;
using UnityEngine;

namespace EvdeDor.Entites
{
	/// <summary>
	/// One rider of the match, shared by MatchJudge, the device view, the player components and the
	/// UI. Speed and cadence records hold boxed floats, power and heart records boxed ints.
	/// </summary>
	public class GamePlayer
	{
		public RankUser user;
		public SportDevice device;
		public Transform transform;
		public Transform DeviceView;
		public RectTransform beacon;
		public RectTransform nearbyItem;

		public RoleType RoleType;
		public bool IsHostPlayer;
		public bool IsTop;
		public bool IsObserver;
		public EMatchState MatchState;

		public float speed;
		public float steer;
		public float cadence;
		public float distance;
		public float raceTime;
		public Vector3 position;
		public Quaternion rotation;
		public int currentWaypointIndex;
		public int spawnIndex;
		public int CurrentLoop;
		public float Slop;
		public float Altitdue;

		/// <summary>
		/// The device's latest ride data, written by DeviceView.
		/// </summary>
		public Game3DData updatedData = new Game3DData();

		public ArrayList speedRecords = new ArrayList();
		public ArrayList cadRecords = new ArrayList();
		public ArrayList powerRecords = new ArrayList();
		public ArrayList heartRatingRecords = new ArrayList();
		public float speedCount;
		public int cadCount;
		public int powerCount;
		public int heartCount;
		public float maxSpeed;
		public int maxCad;
		public int maxPower;
		public int maxHeart;

		public List<FinalRankUser> RankList = new List<FinalRankUser>();
	}
}
