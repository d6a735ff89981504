// Stand-in for the game server's race ports (8084 match, 8085 park), on GameServer's frames and sessions. A rider's
// entry answers the riders in the match (observers, roleType other than 1, are left out and never announced) and
// tells the others (CMD_GM_GAME_SPAWN); when the match has a "matchTime" (a local date and time, or "+N" seconds
// after the server started) CMD_3D_GAME_SYNC_TIME follows: two big-endian longs, that time and the server's clock in
// Unix milliseconds, and in start mode 1 the match starts for all at that time. Game data goes on to the others as
// sent; begin starts (GameServer) and restart resets the match for all; a finished result goes on to the others as sent
// and is kept in memory to answer rank (best time a rider, fastest first) and records (the asking rider's, newest
// first) requests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public class RaceServer : GameServer
    {
        public const short DATA = 9, SPAWN = 10, RESTART = 12, FINISHED = 103, SYNC_TIME = 105, RANK = 106, RECORDS = 108;

        readonly List<JObject> results = new List<JObject>();
        readonly DateTime? matchTime;
        readonly Timer timedStart;

        public RaceServer(JObject config, int port) : base(config, port)
        {
            JObject match = (JObject)config["match"];
            string time = (string)match["matchTime"];
            if (time != null) matchTime = time.StartsWith("+") ? DateTime.Now.AddSeconds(double.Parse(time.Substring(1))) : DateTime.Parse(time);
            if (matchTime != null && (int)match["startModel"] == 1)
                timedStart = new Timer(_ => { match["gameStatus"] = 2; Broadcast(START, 0, 0, Big((int)match["matchId"], 4), null); }, null,
                    (long)Math.Max(0, (matchTime.Value - DateTime.Now).TotalMilliseconds), Timeout.Infinite);
            Commands[ENTRY] = Enter;
            Commands[DATA] = (s, f) => Broadcast(DATA, f.UserId, f.MessageId, f.Data, s);
            Quiet.Add(DATA);
            Commands[RESTART] = (s, f) => { Config["match"]["gameStatus"] = 0; Broadcast(RESTART, f.UserId, f.MessageId, f.Data, null); };
            Commands[FINISHED] = (s, f) =>
            {
                JObject result = JObject.Parse(f.Text);
                result["matchId"] = Config["match"]["matchId"];
                result["created"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                lock (results) results.Add(result);
                Broadcast(FINISHED, f.UserId, f.MessageId, f.Data, s);
            };
            Commands[RANK] = (s, f) =>
            {
                List<JObject> best;
                lock (results) best = results.GroupBy(r => (int)r["userId"]).Select(g => g.OrderBy(r => (float)r["raceTime"]).First()).OrderBy(r => (float)r["raceTime"]).ToList();
                Send(s, RANK, f.UserId, f.MessageId, Reply(best.Select((r, i) => { var x = (JObject)r.DeepClone(); x["rank"] = i + 1; return x; })));
            };
            Commands[RECORDS] = (s, f) =>
            {
                lock (results) Send(s, RECORDS, f.UserId, f.MessageId, Reply(results.Where(r => (int)r["userId"] == f.UserId).Reverse().ToList()));
            };
        }

        static byte[] Reply(IEnumerable<JObject> list)
        {
            return Json(new JObject { { "status", 1 }, { "data", new JArray(list) } });
        }

        void Enter(Session s, Frame f)
        {
            JToken user = Entry(s, f, true);
            if (user != null && (int?)user["roleType"] == 1) Broadcast(SPAWN, f.UserId, 0, Json(new JObject { { "status", 1 }, { "data", user } }), s);
            if (user != null && matchTime != null)
                Send(s, SYNC_TIME, f.UserId, 0, Big(new DateTimeOffset(matchTime.Value).ToUnixTimeMilliseconds(), 8).Concat(Big(DateTimeOffset.Now.ToUnixTimeMilliseconds(), 8)).ToArray());
        }

        static byte[] Big(long v, int n)
        {
            return Enumerable.Range(0, n).Select(i => (byte)(v >> (8 * (n - 1 - i)))).ToArray();
        }
    }
}
