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
/// race is on, and refreshes the dashboard. Each racer waits, inactive, for its rider: the one
/// under this game's control rides as the companion app's user, the others as the game server's
/// riders (the entry's player list, then each spawn).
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
	/// <summary>
	/// A rival's beacon on the progress graph.
	/// </summary>
	public GameObject PlayerBeaconPrefab;

	public string clientIP = "127.0.0.1";
	public int clientPort = 8721;
	public int serverPort = 8084;

	private readonly List<NetworkManager.NetworkManagerEventArgs> clientEvents = new List<NetworkManager.NetworkManagerEventArgs>();
	private GameRacer[] racers;

	void Awake()
	{
		agent = new NetworkAgent();
		agent.NetworkManager.ReceiviedEvent += OnNetworkManagerEvent;
		agent.ACKDataHandler = Enter;
		agent.GameEntryHandler = (packet) => {
			ResponseData<EntryGameData> entry = JsonUtility.FromJson<ResponseData<EntryGameData>>(packet.Content);
			if (entry.status == 1) entry.data.playerList.ForEach(Ride);
		};
		agent.SpawnPlayerHandler = (packet) => { Ride(JsonUtility.FromJson<ResponseData<RankUser>>(packet.Content).data); };
		agent.GameStartHandler = (packet) => { IsRaceStared = true; };
		agent.GameFinishedHandler = (packet) => { IsRaceFinished = true; };
		racers = FindObjectsOfType<GameRacer>();
		foreach (GameRacer racer in racers)
		{
			racer.gameObject.SetActive(false);
		}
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
			// The match setup, as ReadyScene takes it; the server is joined as its user.
			if (args.DataType == DataType.DATA && args.ClientPacket.type == 1)
			{
				MessageData message = JsonUtility.FromJson<MessageData>(args.ClientPacket.data);
				GameDataManager.getInstance().MatchID = message.matchId;
				GameDataManager.getInstance().CurrentPlayer = message.user;
				Give(racers.First(r => r.GetComponent<BikeControl>().activeControl), new GamePlayer { user = message.user });
				agent.ConnectToServer(GameDataManager.getInstance().ServerIP, serverPort);
			}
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

	/// <summary>
	/// The server's ACK opens the session; the entry request is the one ReadyScene sends.
	/// </summary>
	private void Enter(NetPackage ack)
	{
		NetPackage package = new NetPackage();
		package.Header = 0xBD;
		package.SessionId = ack.SessionId;
		package.MessageId = DateTime.Now.Millisecond;
		package.MessageType = (short)MessageType.CMD_3D_GAME_ENTRY;
		package.UserId = GameDataManager.getInstance().CurrentPlayer.userId;
		package.Content = JsonUtility.ToJson(new Game3DDataReq() { MatchId = GameDataManager.getInstance().MatchID });
		package.populateNetPackage();
		agent.NetworkManager.SendServerMessage(package.netPackageBytes());
	}

	/// <summary>
	/// A rider of the server takes the first free racer not under this game's control, with a
	/// beacon on the progress graph as the race scene gives one; a user who rides already (this
	/// game's own among them) takes none.
	/// </summary>
	private void Ride(RankUser user)
	{
		GameRacer racer = racers.FirstOrDefault(r => r.Player == null && !r.GetComponent<BikeControl>().activeControl);
		if (racer == null || racers.Any(r => r.Player != null && r.Player.user.userId == user.userId))
		{
			return;
		}
		RectTransform beacon = Instantiate<GameObject>(PlayerBeaconPrefab).GetComponent<RectTransform>();
		beacon.SetParent(totalSeries.transform);
		beacon.localPosition = new Vector3(0f, 4.5f, 0f);
		beacon.sizeDelta = new Vector2(7, 9);
		Give(racer, new GamePlayer { user = user, beacon = beacon });
	}

	private static void Give(GameRacer racer, GamePlayer player)
	{
		racer.Player = player;
		racer.GetComponent<RouteManager>().gamePlayer = player;
		racer.gameObject.SetActive(true);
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
