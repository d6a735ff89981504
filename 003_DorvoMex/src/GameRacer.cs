/*
 * Drives one racer's bike from incoming game data and records the local rider's statistics. Data
 * arrives from the scene agent's GameDataHandler, from scene.ClientServerEvent as JSON speed
 * packets, and from binary server packets in OnGameServerEvent and HandleGameData. Each source
 * keeps only data for Player.user.userId, fills updateData, and applies it through updatePosition,
 * which feeds BikeControl. Network callbacks queue updatePosition in handlerQueue so that Update
 * runs it on the main thread. During a race, FixedUpdate samples sensor values about once per
 * second.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

using UnityEngine;
using UnityEngine.SceneManagement;

using EvdeDor.Entites;
using RacingGameKit;
using RacingGameKit.Helpers;

public class GameRacer : MonoBehaviour
{
    //the spawnIndex of this client.
    private int spawnIndex;
    [HideInInspector]
    public float RaceTime { get; set; }
    //for record any spawnpoints we find.
    private List<Transform> m_SPItems;
    [HideInInspector]
    public int CurrentLoop { get; set; }

    private BikeControl bikeScript;
    // record for calculate the live records.
    public MatchScene scene;

    private delegate void MyHandler();

    /// <summary>
    /// Filled from network callbacks and drained in Update; enqueue and dequeue both lock the
    /// queue.
    /// </summary>
    private Queue<MyHandler> handlerQueue = new Queue<MyHandler>();
    private Queue<PositionData> positionQueue=new Queue<PositionData>();

    /// <summary>
    /// Seconds between statistic samples; oneSecond counts down from this value.
    /// </summary>
    private float updateFreq = 1;
    private Game3DData updateData = new Game3DData();
    private float timer = 0;
    private float speed;
    private float cadence;
    private float serverSpeed;
    private float serverCadence;
    private bool serverConnected = false;
    private bool updatedGameData = false;
    private bool stopSendThread = true;
    private Thread sendThread;
    private RouteManager route;
    private Vector3 startPosition;
    public float RaceTotalDistance{ get; set;}
    private MatchScene gameManager;
 
    private float moveSpeed = 0;
    private float oneSecond = 1;
    private float maxDistance = 0.1f;
    private float maxtime = 1;
    private float escapeTime;
    private float escapedDistance;
    private bool nextPositionDataFlg = true;
    private PositionData currentPositionData;
	private MatchScene.HandlePlayerGameData handleGameData;
	private GameDataHandlerDelegate dataHandler;


    public GamePlayer Player { get; set;}
    struct PositionData{
        public float maxtime;
        public float moveSpeed;
        public Vector3 position;
        public float distance;


    }

    //game start thing
    void Start()
    {
        CurrentLoop = 0;
        bikeScript = (BikeControl)GetComponent(typeof(BikeControl));
         route = (RouteManager)GetComponent(typeof(RouteManager));


        gameManager = GameObject.Find("GameManager").transform.GetComponent<MatchScene>();
		// Runs updatePosition directly on whatever thread invokes the agent's handler, unlike the
		// other sources, which queue it.
		dataHandler += (Game3DData data) => {

			if (data.userId==Player.user.userId) {
				updatedGameData = true;
				updateData = data;

				Player.user.distance = updateData.distance;
				Player.user.raceTime = updateData.raceTime;

				Player.distance = updateData.distance;
				Player.raceTime = (float)scene.RaceTime;
				updatePosition ();

			}
				
		};
		// scene must be assigned before Start runs, because both subscriptions go through it.
		scene.agent.GameDataHandler += dataHandler;
		scene.ClientServerEvent+=new EventHandler<NetworkManager.NetworkManagerEventArgs>(OnClientServerEvent);

        RaceTotalDistance = route.calRaceDistance();
      
        GetSpawnpoints();

        startPosition=transform.position;


       
	
    }

    private void OnDestroy(){
        // Removing a new delegate built from the same method unsubscribes the handler added in
        // Start.
        scene.ClientServerEvent -= new EventHandler<NetworkManager.NetworkManagerEventArgs> (OnClientServerEvent);
		scene.agent.GameDataHandler -= dataHandler;
		if (Player.beacon != null) {
			Destroy (Player.beacon.gameObject);
		}
    }
  
	//prepare the actions for main thread.
    void Update(){
        while (handlerQueue.Count!=0) {
            MyHandler myHandler;
            lock (handlerQueue) myHandler = handlerQueue.Dequeue ();
            myHandler ();
        }
    }
    void FixedUpdate()
    {
		if (scene.IsRaceStared && !scene.IsRaceFinished){

			// oneSecond starts at 1, so the first sample comes after about one second of race
			// time, then one every updateFreq seconds.
			if (oneSecond <= 0) {
				oneSecond = updateFreq;
				RecordGameData();
                updatePlayerBeacon ();
			}

			oneSecond-= Time.deltaTime;
		}


    }



 


    private void SpwanPosition()
    {
        // GetSpawnpoints must run first; the spawn transform is copied into both Player.user and
        // this transform, and the waypoint index resets to 0.
        Transform spawnpoint = m_SPItems[spawnIndex];
        Player.user.p = spawnpoint.position;
        Player.user.rotation=spawnpoint.rotation;
        Player.user.forward=spawnpoint.forward;
        Player.user.currentWaypointIndex = 0;
        transform.position = spawnpoint.position;
        transform.rotation = spawnpoint.rotation;
        transform.forward = spawnpoint.forward;
    }

    private void updatePosition()
    {
        if (updatedGameData)
        {
        	
			// Does nothing unless some data source has set updatedGameData.
			startPosition=transform.position;
			if(bikeScript.activeControl){
				if(scene.IsRaceStared && !scene.IsRaceFinished){

					// For the controlled bike during a race, cadence is derived as speed × 2.5 (20
					// gives 50) unless Devices contains 11 or 22.
					if(updateData.speed>0 && GameDataManager.getInstance().Devices!=null ){
						bool isCadFrom=false;
						for (int i = 0; i < GameDataManager.getInstance().Devices.Length; i++)
						{
							if (GameDataManager.getInstance().Devices[i] == 11 || GameDataManager.getInstance().Devices[i] == 22) {
								isCadFrom=true;
								break;
							}
						}
						if(!isCadFrom){
							updateData.cadence=updateData.speed*2.5f;
						}
					}

				}
				else{
					// Outside a running race the controlled bike is held at zero speed and
					// cadence.
					updateData.speed=0;
					updateData.cadence=0;
				}
			}
			else{
				// Remote bikes get the same 2.5× cadence only when no cadence was reported.
				if (updateData.cadence == 0 && updateData.speed > 0) {
					updateData.cadence = updateData.speed * 2.5f;
				}
			}


			// Speeds above 70 are set to 69, so 75 becomes 69 while exactly 70 stays 70.
			if (updateData.speed > 70) {
				updateData.speed = 69;
			}
			if(!bikeScript.activeControl) {

				float dis=Vector3.Distance(updateData.position,bikeScript.transform.position);

				// A remote bike more than 10 units from its reported position is moved there, and
				// its waypoint index is resynchronised so route tracking follows.
				if (Mathf.Abs(dis)>10) {
					transform.GetComponent<Rigidbody>().MovePosition (updateData.position);
					route.gamePlayer.currentWaypointIndex = updateData.wayPointIndex;
					route.CalCurrentIndex();
				}

			}

			bikeScript.ChangeBikeData( convertSpeedToThrottle( updateData.speed), updateData.speed, updateData.cadence);
        }
    }

	private float convertSpeedToThrottle(float speed){
		// Scales linearly by 0.00144, so a speed of 69 gives a throttle of 0.09936.
		return 0.4f * speed * 0.0036f;
	}

    private void GetSpawnpoints()
    {
        // Expects a scene object named SpawnPoints; the list keeps the order returned by
        // GetWaypointItems.
        RacingGameKit.SpawnPointManager spawnPoints = GameObject.Find("SpawnPoints").GetComponent<RacingGameKit.SpawnPointManager>();
        m_SPItems = new List<Transform>();
        foreach(SpawnPointItem spawnPoint in spawnPoints.GetWaypointItems()){
            m_SPItems.Add(spawnPoint.transform);
		}
    }

    private void updatePlayerBeacon(){
        if (!bikeScript.activeControl) {
             
            // Places a remote racer's beacon 10.5 units above the series point at its current
            // waypoint; that index must be within getPoints.
            GameObject _point=gameManager.totalSeries.getPoints()[route.m_CurrentWaypointIndex];
            Player.beacon.position = new Vector3(_point.transform.position.x,_point.transform.position.y+10.5f, _point.transform.position.z);
           

        }
    }
    public void OnGameServerEvent(object sender,NetworkManager.NetworkManagerEventArgs args){
		switch (args.DataType) {
		case EvdeDor.Entites.DataType.STATE:
			UnityEngine.Debug.Log("Server NetworkState:" + args.NetworkState);
			break;
		case EvdeDor.Entites.DataType.DATA:
			try {
				MessageType mtype=(MessageType)args.ServerPacket.MessageType;
				switch (mtype) {
				case MessageType.CMD_GM_GAME_DATA:

						// Packet layout, little offsets in bytes: 0 userId, 4 speed, 8 cadence, 12
						// steer, 16 distance, 20–31 position, 32–43 forward, 44 waypoint index, 48
						// way manager index, 52 int64 send time, 60 race time, 64 bytes in all.
						// Packets for other users are ignored.
						if(args.ServerPacket.ByteData!=null){
							int userId=0;
							int offset=0;
							userId=NetPackage.readInt32(args.ServerPacket .ByteData,offset);
							if(userId==Player.user.userId){
								updateData.userId=userId;
								offset+=4;
								updateData.speed=NetPackage.readFloat(args.ServerPacket .ByteData,offset);
								offset+=4;
								updateData.cadence=NetPackage.readFloat(args.ServerPacket .ByteData,offset);
								offset+=4;
								updateData.steer=NetPackage.readFloat(args.ServerPacket .ByteData,offset);
								offset+=4;
								updateData.distance=NetPackage.readFloat(args.ServerPacket .ByteData,offset);
								offset+=4;
								updateData.position=new Vector3(NetPackage.readFloat(args.ServerPacket .ByteData,offset),NetPackage.readFloat(args.ServerPacket .ByteData,offset+4), NetPackage.readFloat(args.ServerPacket .ByteData,offset+8));
								offset+=12;
								updateData.forward=new Vector3(NetPackage.readFloat(args.ServerPacket .ByteData,offset),NetPackage.readFloat(args.ServerPacket .ByteData,offset+4), NetPackage.readFloat(args.ServerPacket .ByteData,offset+8));
								offset+=12;
								updateData.wayPointIndex=NetPackage.readInt32(args.ServerPacket .ByteData,offset);
								offset+=4;
								updateData.wayManagerIndex=NetPackage.readInt32(args.ServerPacket .ByteData,offset);
								offset+=4;
								updateData.sendTime=NetPackage.readInt64(args.ServerPacket .ByteData,offset);
								offset+=8;
								updateData.raceTime=NetPackage.readFloat(args.ServerPacket .ByteData,offset);
								updatedGameData=true;
								Player.user.distance = updateData.distance;
								Player.user.raceTime = updateData.raceTime;
								Player.distance=updateData.distance;
								// Player.user.raceTime takes the packet value, while
								// Player.raceTime takes the scene clock.
								Player.raceTime =(float)scene.RaceTime;
								lock (handlerQueue) handlerQueue.Enqueue(new MyHandler(updatePosition));
							}





						}


					break;


				}

			

			} catch (Exception ex) {
				// A packet shorter than the layout or a bad type cast lands here and is only
				// logged.
				UnityEngine.Debug.Log ("json parse error:" + ex.Message);
				UnityEngine.Debug.Log ("Failed to serverSocket error." + ex.StackTrace);
			}

			break;
		}
	}

    private void RecordGameData(){
		// Statistics are kept only for the locally controlled bike.
		if (!bikeScript.activeControl) {
			return;
		}
        Player.speedRecords.Add(bikeScript.deviceSpeed);
        Player.cadRecords.Add(GameDataManager.getInstance().Cadence);
        Player.powerRecords.Add(GameDataManager.getInstance().Power);
        Player.heartRatingRecords.Add(GameDataManager.getInstance().Heart);


        // Running sums feed averages; cadence is truncated to int before it is added.
        Player.cadCount += (int)GameDataManager.getInstance().Cadence;
        Player.powerCount += GameDataManager.getInstance().Power;
        Player.heartCount += GameDataManager.getInstance().Heart;
        
        if (bikeScript.deviceSpeed > Player.maxSpeed)
        {
            Player.maxSpeed = bikeScript.deviceSpeed;
        }
        // Max cadence compares the bike's cad, while the cadence samples come from
        // GameDataManager.
        if (bikeScript.cad > Player.maxCad) {
            Player.maxCad=(int)bikeScript.cad;
        }
        if (GameDataManager.getInstance().Power > Player.maxPower) {
            Player.maxPower=GameDataManager.getInstance().Power;
        }
        if (GameDataManager.getInstance().Heart > Player.maxHeart) {
            Player.maxHeart=GameDataManager.getInstance().Heart;
        }
    }

	public void OnClientServerEvent(object sender, NetworkManager.NetworkManagerEventArgs args){


		// Only the locally controlled bike reacts; type 2 packets carry JSON speed and cadence,
		// and type 1 is accepted but does nothing.
		if (!bikeScript.activeControl) {
			return;
		}
		switch(args.DataType){
		case DataType.DATA:
			try{
				
				ClientPacket packet= args.ClientPacket;
				if (packet.type == 1) {
					
				} else if (packet.type == 2) {
					if(bikeScript != null){
                         
						SPD spd=JsonUtility.FromJson<SPD>(packet.data);
                      
						updateData.speed=spd.speed;
						updateData.cadence=spd.cadence;
						// Distance comes from scene.racerDistance, because these packets carry
						// only speed and cadence.
						Player.user.distance = scene.racerDistance;
						Player.user.raceTime = (float)scene.RaceTime;
						Player.distance=scene.racerDistance;
						Player.raceTime =(float)scene.RaceTime;
						updatedGameData=true;
						lock (handlerQueue) handlerQueue.Enqueue(new MyHandler(updatePosition));
					}
				}
			}catch(Exception e){
				UnityEngine.Debug.Log (e.StackTrace);

			}
			break;
		}

	}

	/// <summary>
	/// Same filtering as the agent handler, but updatePosition is queued for the main thread
	/// instead of being run immediately.
	/// </summary>
	public void HandleGameData(Game3DData data){
		if (data.userId==Player.user.userId) {
			updateData=data;
			updatedGameData = true;

			Player.user.distance = updateData.distance;
			Player.user.raceTime = updateData.raceTime;

			Player.distance = updateData.distance;
			Player.raceTime = (float)scene.RaceTime;
			lock (handlerQueue) handlerQueue.Enqueue(new MyHandler(updatePosition));
		}
	}

}
