// Stand-in for the game server, one listening port an instance (the lobby's 8080; the race's ports add their
// commands in a subclass). Frames both ways: head 0xBD, then big-endian int length (whole frame), int session id,
// short type, int message id, int user id, and the payload (UTF-8 JSON or bytes). A client gets an ACK with its
// session id on connect; Commands answers what it sends, from the configuration and what the clients sent;
// a rider whose last session ends is told to the others (CMD_GM_GAME_EXIT when it closed, CMD_GM_GAME_OFFLINE when lost).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public class GameServer : IDisposable
    {
        // The game's command numbers (its MessageType).
        public const short ACK = 1, BEGIN = 4, START = 5, EXIT = 7, OFFLINE = 8, ENTRY = 101;

        public class Session
        {
            public int Id;
            /// <summary>The user who entered the match on this session, or 0 before the entry.</summary>
            public int UserId;
            internal Stream Stream;
        }

        public class Frame
        {
            public short Type;
            public int SessionId, MessageId, UserId;
            public byte[] Data = new byte[0];
            public string Text { get { return Encoding.UTF8.GetString(Data); } }
        }

        /// <summary>{"match": {matchId, matchType, matchLoop, matchMiles, gameStatus, startModel, userId, name, mapThumb},
        /// "users": [{userId, nickname, headimg, sex, score, cloth, roleType, devices}], "notices": ["text", ...]}</summary>
        protected readonly JObject Config;
        protected readonly List<Session> Sessions = new List<Session>();
        /// <summary>What the server does with each command type a client sends; a race port adds its own here.</summary>
        protected readonly Dictionary<short, Action<Session, Frame>> Commands = new Dictionary<short, Action<Session, Frame>>();
        /// <summary>Command types not logged (a race port's game data, every second from each rider).</summary>
        protected readonly HashSet<short> Quiet = new HashSet<short>();
        readonly TcpListener listener;
        int lastSession;

        public int Port { get; private set; }

        public GameServer(JObject config, int port)
        {
            Config = config;
            Port = port;
            Commands[ENTRY] = (s, f) => Entry(s, f, false);
            // The match is started (EMatchState.Started) and every client told so, with the request's payload.
            Commands[BEGIN] = (s, f) => { Config["match"]["gameStatus"] = 2; Broadcast(START, f.UserId, f.MessageId, f.Data, null); };
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); } catch (Exception) { return; }
                var s = new Session { Id = Interlocked.Increment(ref lastSession), Stream = client.GetStream() };
                lock (Sessions) Sessions.Add(s);
                Send(s, ACK, 0, 0, null);
                new Thread(() => Serve(s)) { IsBackground = true }.Start();
            }
        }

        void Serve(Session s)
        {
            bool closed = false;
            try
            {
                Frame f;
                while ((f = Read(s.Stream)) != null)
                {
                    if (!Quiet.Contains(f.Type)) Console.WriteLine("game server " + Port + ": session " + s.Id + " user " + f.UserId + " sends " + f.Type + " " + (f.Data.Length == 4 ? "[" + BitConverter.ToString(f.Data) + "]" : f.Text));
                    Action<Session, Frame> command;
                    if (Commands.TryGetValue(f.Type, out command)) command(s, f);
                }
                closed = true;
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            lock (Sessions)
            {
                if (!Sessions.Remove(s)) return;
                s.Stream.Close();
                Console.WriteLine("game server " + Port + ": session " + s.Id + (closed ? " closed" : " lost"));
                // A rider still entered on another session (a game that set up again) has not left; under the lock an
                // entry on that session comes wholly before or after this.
                if (s.UserId != 0 && !Sessions.Any(x => x.UserId == s.UserId))
                    Broadcast(closed ? EXIT : OFFLINE, s.UserId, 0, Json(new JObject { { "status", 1 }, { "data", new JObject { { "userId", s.UserId } } } }), s);
            }
        }

        /// <summary>The entry: status 1 with the players who entered and the match when the user is configured and
        /// asks for the configured match, else status 0. The user joins (is listed to later entries) unless only riders
        /// join and the user is not one (roleType other than 1). Returns the user when known, else null.</summary>
        protected JToken Entry(Session s, Frame f, bool ridersOnly)
        {
            JObject match = (JObject)Config["match"];
            JToken user = User(f.UserId);
            bool known = user != null && (int)JObject.Parse(f.Text)["MatchId"] == (int)match["matchId"];
            if (known && (!ridersOnly || (int?)user["roleType"] == 1)) lock (Sessions) s.UserId = f.UserId;
            JToken data = null;
            if (known)
                lock (Sessions)
                    data = new JObject { { "playerList", new JArray(Sessions.Where(x => x.UserId != 0).Select(x => x.UserId).Distinct().Select(User)) }, { "matchInfo", match } };
            Send(s, ENTRY, f.UserId, f.MessageId, Json(new JObject { { "status", known ? 1 : 0 }, { "data", data } }));
            return known ? user : null;
        }

        protected JToken User(int userId)
        {
            return Config["users"].FirstOrDefault(u => (int)u["userId"] == userId);
        }

        /// <summary>The notice API (index.php?t=getMatchNotice&amp;match_id=N): the configured notices of the match.</summary>
        public string Notice(NameValueCollection query)
        {
            bool ours = query["t"] == "getMatchNotice" && query["match_id"] == (string)Config["match"]["matchId"];
            var notices = ours ? Config["notices"].Select(n => new JObject { { "content", n } }) : Enumerable.Empty<JObject>();
            return new JObject { { "data", new JArray(notices) } }.ToString(Formatting.None);
        }

        protected static byte[] Json(JToken token)
        {
            return Encoding.UTF8.GetBytes(token.ToString(Formatting.None));
        }

        protected void Send(Session to, short type, int userId, int messageId, byte[] data)
        {
            data = data ?? new byte[0];
            byte[] frame = new byte[19 + data.Length];
            frame[0] = 0xBD;
            Put(frame, 1, frame.Length); Put(frame, 5, to.Id);
            frame[9] = (byte)(type >> 8); frame[10] = (byte)type;
            Put(frame, 11, messageId); Put(frame, 15, userId);
            Buffer.BlockCopy(data, 0, frame, 19, data.Length);
            try { lock (to) to.Stream.Write(frame, 0, frame.Length); }
            catch (Exception) { }
        }

        /// <summary>Sends to every client but one (null for all).</summary>
        protected void Broadcast(short type, int userId, int messageId, byte[] data, Session except)
        {
            List<Session> all;
            lock (Sessions) all = Sessions.Where(x => x != except).ToList();
            foreach (Session s in all) Send(s, type, userId, messageId, data);
        }

        static void Put(byte[] b, int at, int v)
        {
            for (int i = 0; i < 4; i++) b[at + i] = (byte)(v >> (24 - 8 * i));
        }

        static int Get(byte[] b, int at)
        {
            return b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
        }

        /// <summary>The next frame, or null when the client closed the connection.</summary>
        static Frame Read(Stream stream)
        {
            byte[] head = new byte[19];
            if (!Fill(stream, head) || head[0] != 0xBD) return null;
            var f = new Frame { SessionId = Get(head, 5), Type = (short)(head[9] << 8 | head[10]), MessageId = Get(head, 11), UserId = Get(head, 15) };
            f.Data = new byte[Math.Max(0, Get(head, 1) - 19)];
            return Fill(stream, f.Data) ? f : null;
        }

        static bool Fill(Stream stream, byte[] buffer)
        {
            for (int got = 0, n; got < buffer.Length; got += n)
                if ((n = stream.Read(buffer, got, buffer.Length - got)) <= 0) return false;
            return true;
        }

        public void Dispose()
        {
            listener.Stop();
            lock (Sessions)
            {
                foreach (Session s in Sessions) s.Stream.Close();
                Sessions.Clear();
            }
        }
    }
}
