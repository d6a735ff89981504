using System;
using System.Collections.Generic;
using System.Linq;
using EvdeDor.Entites;
using RacingGameKit;
using UnityEngine;

/// <summary>
/// The older race scene's controller on "GameManager": owns the server agent and pumps it, passes
/// the companion app's traffic on to the racers through ClientServerEvent on the main thread,
/// keeps the live ride values in GameDataManager, the race clock and the rider's distance while the
/// race is on, and refreshes the dashboard.
/// </summary>
public class MatchScene : MonoBehaviour
{
	public delegate void HandlePlayerGameData(Game3DData data);

	public NetworkAgent agent;

	public event EventHandler<NetworkManager.NetworkManagerEventArgs> ClientServerEvent;

	public bool IsRaceStared;
	public bool IsRaceFinished;
	public double RaceTime;
	public float racerDistance;
	/// <summary>
	/// The progress graph: one point a waypoint, x the distance along the route, y the height.
	/// </summary>
	public WMG_Series totalSeries;
	public HeadDashboard dashboard;

	public string clientIP = "127.0.0.1";
	public int clientPort = 8721;
	public int serverPort = 8084;

	private readonly List<NetworkManager.NetworkManagerEventArgs> clientEvents = new List<NetworkManager.NetworkManagerEventArgs>();

	void Awake()
	{
		agent = new NetworkAgent();
		agent.NetworkManager.ReceiviedEvent += OnNetworkManagerEvent;
		agent.GameStartHandler = (packet) => { IsRaceStared = true; };
		agent.GameFinishedHandler = (packet) => { IsRaceFinished = true; };
	}

	void Start()
	{
		List<Transform> wp = GameObject.Find("_WayPointManager").GetComponent<WayPointManager>().GetWaypoints();
		List<Vector2> points = new List<Vector2>();
		float distance = 0;
		for (int i = 0; i < wp.Count; i++)
		{
			distance += i == 0 ? 0 : Vector3.Distance(wp[i - 1].position, wp[i].position);
			points.Add(new Vector2(distance, wp[i].position.y));
		}
		totalSeries.pointValues.SetList(points);
		agent.NetworkManager.ClientConnect(clientIP, clientPort);
		agent.ConnectToServer(GameDataManager.getInstance().ServerIP, serverPort);
	}

	void Update()
	{
		agent.Update();
		NetworkManager.NetworkManagerEventArgs[] events;
		lock (clientEvents)
		{
			events = clientEvents.ToArray();
			clientEvents.Clear();
		}
		foreach (NetworkManager.NetworkManagerEventArgs args in events)
		{
			if (args.DataType == DataType.DATA && args.ClientPacket.type == 2)
			{
				SPD spd = JsonUtility.FromJson<SPD>(args.ClientPacket.data);
				GameDataManager.getInstance().Speed = spd.speed;
				GameDataManager.getInstance().Cadence = spd.cadence;
				GameDataManager.getInstance().Power = spd.power;
				GameDataManager.getInstance().Heart = spd.heart;
			}
			if (ClientServerEvent != null)
			{
				ClientServerEvent(this, args);
			}
		}
		if (IsRaceStared && !IsRaceFinished)
		{
			RaceTime += Time.deltaTime;
			racerDistance += GameDataManager.getInstance().Speed / 3.6f * Time.deltaTime;
			GameRacer racer = FindObjectsOfType<GameRacer>().FirstOrDefault(r => r.GetComponent<BikeControl>().activeControl);
			if (racer != null)
			{
				dashboard.RefreshData(Slope(racer.GetComponent<RouteManager>().m_CurrentWaypointIndex), (float)RaceTime, racer.transform.position.y);
			}
			dashboard.RefreshDistance(racerDistance);
		}
	}

	/// <summary>
	/// In percent, of the leg from the waypoint last passed to the next; flat past the last one.
	/// </summary>
	private float Slope(int index)
	{
		WMG_List<Vector2> p = totalSeries.pointValues;
		if (index + 1 >= p.Count || p[index + 1].x <= p[index].x)
		{
			return 0;
		}
		return (p[index + 1].y - p[index].y) / (p[index + 1].x - p[index].x) * 100f;
	}

	void OnDestroy()
	{
		agent.NetworkManager.ReceiviedEvent -= OnNetworkManagerEvent;
		agent.NetworkManager.Close();
	}

	/// <summary>
	/// Companion traffic comes on a socket thread and is kept for Update; server traffic is left
	/// to the agent, which queues it for Update.
	/// </summary>
	private void OnNetworkManagerEvent(object sender, NetworkManager.NetworkManagerEventArgs args)
	{
		if (args.DataFrom == DataFrom.CLIENT)
		{
			lock (clientEvents)
			{
				clientEvents.Add(args);
			}
		}
	}
}
