using System;
using EvdeDor.Entites;
using UnityEngine;

/// <summary>
/// The older race scene's controller on "GameManager": owns the server agent and pumps it, passes
/// the companion app's traffic on to the racers through ClientServerEvent, and keeps the race clock
/// while the race is on.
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
	public WMG_Series totalSeries;

	void Awake()
	{
		agent = new NetworkAgent();
		agent.NetworkManager.ReceiviedEvent += OnNetworkManagerEvent;
	}

	void Update()
	{
		agent.Update();
		if (IsRaceStared && !IsRaceFinished)
		{
			RaceTime += Time.deltaTime;
		}
	}

	void OnDestroy()
	{
		agent.NetworkManager.ReceiviedEvent -= OnNetworkManagerEvent;
		agent.NetworkManager.Close();
	}

	/// <summary>
	/// Server traffic is left to the agent, which queues it for Update.
	/// </summary>
	private void OnNetworkManagerEvent(object sender, NetworkManager.NetworkManagerEventArgs args)
	{
		var handler = ClientServerEvent;
		if (args.DataFrom == DataFrom.CLIENT && handler != null)
		{
			handler(this, args);
		}
	}
}
