using System;
using DorvoMex.Race;
using EvdeDor.Entites;
using UnityEngine;

namespace DorvoMex.Player
{
    /// <summary>
    /// What the player components share: PlayerEvent, raised with the component as sender (Inited
    /// once it starts), riding a local bike from the device data in updatedData, and the route's
    /// slope for a local rider's trainer.
    /// </summary>
    public abstract class PlayerBehaviour : MonoBehaviour
    {
        public event EventHandler<PlayerEventArgs> PlayerEvent;

        protected BikeControl bike;
        protected RouteManager route;
        protected AltitudePointManager track;
        private float oneSecond;

        protected virtual void Start()
        {
            track = FindObjectOfType<AltitudePointManager>();
            bike = GetComponent<BikeControl>();
            route = GetComponent<RouteManager>();
            OnRaiseEvent(PlayerEventAction.Inited);
        }

        protected void OnRaiseEvent(PlayerEventAction action)
        {
            EventHandler<PlayerEventArgs> handler = PlayerEvent;
            if (handler != null)
                handler(this, new PlayerEventArgs(action));
        }

        /// <summary>
        /// Slop is the slope of the altitude point at the rider's waypoint, sent to the trainer when
        /// it changes.
        /// </summary>
        protected void Slope(GamePlayer player)
        {
            float slop = track.Slope(route.m_CurrentWaypointIndex);
            if (slop != player.Slop)
            {
                player.Slop = slop;
                player.DeviceView.GetComponent<DeviceView>().ChangeSlop();
            }
        }

        /// <summary>
        /// The bike takes the device's speed but moves only while the rider's match is Started.
        /// Distance and time count only then too; the records take one sample a second, and each
        /// lap of the route raises LoopFinished after CurrentLoop is counted up.
        /// </summary>
        protected void Ride(GamePlayer player)
        {
            Game3DData data = player.updatedData;
            RankUser user = player.user;
            player.speed = user.speed = data.speed;
            player.cadence = user.cadence = data.cadence;
            user.power = data.power;
            user.heart = data.heart;
            player.Altitdue = transform.position.y;

            bike.ChangeBikeData(0.4f * data.speed * 0.0036f, data.speed, data.cadence);
            bike.Stopped = player.MatchState != EMatchState.Started;
            if (bike.Stopped)
                return;

            player.distance = user.distance += data.speed / 3.6f * Time.deltaTime;
            player.raceTime = user.raceTime = MatchJudge.Instance.RaceTime;

            oneSecond += Time.deltaTime;
            if (oneSecond >= 1f)
            {
                oneSecond -= 1f;
                Record(player, bike.deviceSpeed, data);
            }

            float lap = route.calRaceDistance();
            if (lap > 0 && player.distance >= lap * (player.CurrentLoop + 1))
            {
                player.CurrentLoop++;
                OnRaiseEvent(PlayerEventAction.LoopFinished);
            }
        }

        /// <summary>
        /// One second's sample into the rider's records and maxima; MatchJudge records a remote
        /// rider's reported second here too.
        /// </summary>
        internal static void Record(GamePlayer player, float speed, Game3DData data)
        {
            player.speedRecords.Add(speed);
            player.cadRecords.Add(data.cadence);
            player.powerRecords.Add(data.power);
            player.heartRatingRecords.Add(data.heart);

            player.speedCount += speed;
            player.cadCount += (int)data.cadence;
            player.powerCount += data.power;
            player.heartCount += data.heart;

            player.maxSpeed = Mathf.Max(player.maxSpeed, speed);
            player.maxCad = Mathf.Max(player.maxCad, (int)data.cadence);
            player.maxPower = Mathf.Max(player.maxPower, data.power);
            player.maxHeart = Mathf.Max(player.maxHeart, data.heart);
        }
    }

    /// <summary>
    /// The local rider of the offline match types (0 and 4): the route's slope, and the followed
    /// rider's device values are the game's live values.
    /// </summary>
    public class OfflinePlayer : PlayerBehaviour
    {
        public GamePlayer player;

        void Update()
        {
            Slope(player);
            if (player.IsTop)
            {
                GameDataManager.getInstance().Speed = player.updatedData.speed;
                GameDataManager.getInstance().Cadence = player.updatedData.cadence;
                GameDataManager.getInstance().Power = player.updatedData.power;
                GameDataManager.getInstance().Heart = player.updatedData.heart;
            }
            Ride(player);
        }
    }

    /// <summary>
    /// An observer of the offline match types: no bike, only the Inited event.
    /// </summary>
    public class OfflineObPlayer : PlayerBehaviour
    {
        public GamePlayer Player { get; set; }
    }

    /// <summary>
    /// A remote rider's bike, ridden along the route while its match is Started toward the distance
    /// the server last reported for it, carried on at the reported speed (MatchJudge writes both
    /// into Player); it rides the gap a second besides that speed. Its slope and altitude follow
    /// the bike along the route (no device, so no slope command). Its laps count from that
    /// distance, and its finish is checked as NetworkPlayer checks its own.
    /// </summary>
    public class NetworkViewPlayer : PlayerBehaviour
    {
        public GamePlayer Player { get; set; }
        private float reported, since, ridden;

        void Update()
        {
            if (Player.distance != reported) {
                reported = Player.distance;
                since = 0f;
            }
            float gap = reported + Player.speed / 3.6f * since - ridden;
            float speed = Mathf.Max(0f, Player.speed + gap * 3.6f);
            bike.ChangeBikeData(0.4f * speed * 0.0036f, speed, Player.cadence);
            bike.Stopped = Player.MatchState != EMatchState.Started;
            if (!bike.Stopped) {
                since += Time.deltaTime;
                ridden += speed / 3.6f * Time.deltaTime;
            }
            Player.Slop = track.Slope(route.m_CurrentWaypointIndex);
            Player.Altitdue = transform.position.y;
            float lap = route.calRaceDistance();
            bool lapDone = lap > 0 && Player.distance >= lap * (Player.CurrentLoop + 1);
            if (lapDone)
                Player.CurrentLoop++;
            NetworkPlayer.Finished(Player, lapDone);
        }
    }
}
