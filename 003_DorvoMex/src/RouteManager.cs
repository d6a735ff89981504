using System.Collections.Generic;
using DorvoMex.Race;
using EvdeDor.Entites;
using RacingGameKit;
using UnityEngine;

/// <summary>
/// Keeps a bike on the route of the "_WayPointManager" waypoints. m_CurrentWaypointIndex is the
/// waypoint last passed; a circular track goes on from the last waypoint to the first, an open one
/// ends at the last.
/// </summary>
public class RouteManager : MonoBehaviour
{
	public GamePlayer gamePlayer;

	[HideInInspector]
	public int m_CurrentWaypointIndex;

	private List<Transform> waypoints;
	private BikeControl bike;

	private List<Transform> Waypoints {
		get {
			if (waypoints == null) {
				waypoints = WayPoints ().GetWaypoints ();
			}
			return waypoints;
		}
	}

	private static WayPointManager WayPoints ()
	{
		return GameObject.Find ("_WayPointManager").GetComponent<WayPointManager> ();
	}

	void Start ()
	{
		bike = GetComponent<BikeControl> ();
	}

	/// <summary>
	/// A riding bike is steered toward the next waypoint, and the index moves on as it passes them.
	/// Past the end of an open route the bike goes straight on.
	/// </summary>
	void Update ()
	{
		if (gamePlayer == null || Waypoints.Count < 2) {
			return;
		}
		Advance ();
		if (bike != null && bike.activeControl && !bike.Stopped && bike.deviceSpeed > 0 && NextIndex () >= 0) {
			LookAtWayPoint ();
		}
	}

	/// <summary>
	/// Starts from gamePlayer.currentWaypointIndex and moves on past every waypoint the bike is
	/// already beyond.
	/// </summary>
	public void CalCurrentIndex ()
	{
		if (Waypoints.Count == 0) {
			return;
		}
		m_CurrentWaypointIndex = gamePlayer.currentWaypointIndex % Waypoints.Count;
		Advance ();
	}

	private void Advance ()
	{
		for (int i = 0; i < Waypoints.Count; i++) {
			int next = NextIndex ();
			// Passed: the bike is beyond the plane through the next waypoint, across the segment
			// that leads to it.
			if (next < 0 || Vector3.Dot (transform.position - Waypoints [next].position, Waypoints [next].position - Waypoints [m_CurrentWaypointIndex].position) < 0) {
				break;
			}
			m_CurrentWaypointIndex = next;
		}
		gamePlayer.currentWaypointIndex = m_CurrentWaypointIndex;
	}

	/// <summary>
	/// -1 at the end of an open route.
	/// </summary>
	private int NextIndex ()
	{
		int next = m_CurrentWaypointIndex + 1;
		if (next < Waypoints.Count) {
			return next;
		}
		return MatchJudge.Instance.IsCircular ? 0 : -1;
	}

	/// <summary>
	/// Puts the bike on the collider below it (or just above it); the bike's own colliders are
	/// left out of the cast. Nothing moves when there is no ground.
	/// </summary>
	public void OnGroundCheck ()
	{
		Collider[] own = GetComponentsInChildren<Collider> ();
		foreach (Collider c in own) {
			c.enabled = false;
		}
		RaycastHit hit;
		if (Physics.Raycast (new Ray (transform.position + Vector3.up * 2f, Vector3.down), out hit)) {
			transform.position = hit.point;
		}
		foreach (Collider c in own) {
			c.enabled = true;
		}
	}

	/// <summary>
	/// Turns the bike toward the next waypoint, so it climbs and descends with the route.
	/// </summary>
	public void LookAtWayPoint ()
	{
		if (Waypoints.Count == 0) {
			return;
		}
		int next = NextIndex ();
		Vector3 dir = Waypoints [next < 0 ? m_CurrentWaypointIndex : next].position - transform.position;
		if (dir.sqrMagnitude > 0.0001f) {
			transform.forward = dir;
		}
	}

	/// <summary>
	/// One lap: the closed route on a circular track, the open one otherwise.
	/// </summary>
	public float calRaceDistance ()
	{
		return MatchJudge.Instance.IsCircular ? WayPoints ().TotalMiles () : WayPoints ().TotalMiles2 ();
	}
}
