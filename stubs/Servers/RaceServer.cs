// Stand-in for the game server's race ports (8084 match, 8085 park), on GameServer's frames and sessions. A rider's
// entry answers the riders in the match (observers, roleType other than 1, are left out and never announced) and
// tells the others (CMD_GM_GAME_SPAWN); when the match has a "matchTime" (a local date and time, or "+N" seconds
// after the server started) CMD_3D_GAME_SYNC_TIME follows: two big-endian longs, that time and the server's clock in
// Unix milliseconds. Game data goes on to the others as sent; begin starts (GameServer) and restart resets the match
// for all; finished results are kept in memory and answer rank (best time a rider, fastest first) and records (the
// asking rider's, newest first) requests.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public class RaceServer : GameServer
    {
        public const short DATA = 9, SPAWN = 10, RESTART = 12, FINISHED = 103, SYNC_TIME = 105, RANK = 106, RECORDS = 108;

        readonly List<JObject> results = new List<JObject>();
        readonly DateTime started = DateTime.Now;

        public RaceServer(JObject config, int port) : base(config, port)
        {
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
            JObject match = (JObject)Config["match"];
            JToken user = User(f.UserId);
            bool known = user != null && (int)JObject.Parse(f.Text)["MatchId"] == (int)match["matchId"], rider = known && (int?)user["roleType"] == 1;
            if (rider) s.UserId = f.UserId;
            JToken data = null;
            if (known)
                lock (Sessions)
                    data = new JObject { { "playerList", new JArray(Sessions.Where(x => x.UserId != 0).Select(x => x.UserId).Distinct().Select(User)) }, { "matchInfo", match } };
            Send(s, ENTRY, f.UserId, f.MessageId, Json(new JObject { { "status", known ? 1 : 0 }, { "data", data } }));
            if (rider) Broadcast(SPAWN, f.UserId, 0, Json(new JObject { { "status", 1 }, { "data", user } }), s);
            string time = (string)match["matchTime"];
            if (!known || time == null) return;
            DateTime at = time.StartsWith("+") ? started.AddSeconds(double.Parse(time.Substring(1))) : DateTime.Parse(time);
            byte[] sync = new byte[16];
            Put64(sync, 0, new DateTimeOffset(at).ToUnixTimeMilliseconds());
            Put64(sync, 8, DateTimeOffset.Now.ToUnixTimeMilliseconds());
            Send(s, SYNC_TIME, f.UserId, 0, sync);
        }

        static void Put64(byte[] b, int at, long v)
        {
            for (int i = 0; i < 8; i++) b[at + i] = (byte)(v >> (56 - 8 * i));
        }
    }
}
