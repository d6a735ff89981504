/*
 * A MonoBehaviour whose constructor, Start and Update have empty bodies.
 */
using UnityEngine;

/**
 * 比赛界面中的排行榜
 * */
public class MatchRankController : MonoBehaviour {
	public MatchRankController(){}
	void Start () {}
	void Update () {}
}
