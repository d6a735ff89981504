/*
 * Process-wide store of match, player and live sensor values, shared as one eagerly created
 * instance. Instance and getInstance return the same object. Other components write to it and read
 * from it: the scene loader sets EntryPlayerCount and, on iOS, bundle, and racers read Devices,
 * Cadence, Power and Heart.
 */
using UnityEngine;
using System.Collections;

using System.Collections.Generic;
using EvdeDor.Entites;
using System;
public class GameDataManager   {

	/// <summary>
	/// Created when the type is initialised, so no locking is needed on access.
	/// </summary>
	private static volatile GameDataManager _instance = new GameDataManager();  
 
	private static readonly object lockHelper = new object();  
	public AssetBundle bundle;

	private GameDataManager()  {  

	}  
	public static GameDataManager Instance  
	{  
		get  
		{    
			return _instance;  
		}  
	}

	public static GameDataManager getInstance()  
    {    
		return _instance;   
	}  

	public MatchInfo MatchInfo{get;set;}


	private ArrayList gameRecords=new ArrayList();

	private List<RankUser> playerList=new List<RankUser>();

	public List<RankUser> PlayerList {
		get {
			return playerList;
		}
		set {
			playerList = value;
		}
	}
			
	public float RaceDistance{get;set;}
	public float RoadDistance{get;set;}

	public float RidingTime{get;set;}

 
	public RankUser CurrentPlayer{
		get;set;
	}

	public int SessionID{get;set;}
	public int MatchID{get;set;}
	public int Heart{ get; set;}
	public int Power{get;set;}
	public float Speed{ get; set;}
	public float Cadence{ get; set;}
	public int CurrentLoop{ get; set;}
	public int PlayType{ get; set;}

	/// <summary>
	/// Each call appends one GameData sample; the list only grows.
	/// </summary>
	public void appendRecords(float speed,float cad,int power,int heart,long time){
		GameData gameData;
		gameData = new GameData ();
		gameData.speed = speed;
		gameData.cadence = cad;
		gameData.power = power;
		gameData.heart = heart;
		gameData.time = time;
		gameRecords.Add (gameData);
	}

	public int[] Devices{ get; set;}

	public string ServerIP="127.0.0.1";
	public int ServerPort{ get; set;}


	public bool IsMatchInited{ get; set;}

	public DateTime MatchTime{get;set;}

	public int FixedSeconds{ get; set;}

	/// <summary>
	/// The setter is internal, so only code in the same assembly, such as the scene loader, can set
	/// it.
	/// </summary>
	public int EntryPlayerCount{ get; internal set;}

}
