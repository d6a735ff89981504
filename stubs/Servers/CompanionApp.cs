// Stand-in for the companion device app that the game connects to on 127.0.0.1:8721. Frames both ways: head 0xBD,
// big-endian int length (whole frame), a type byte, UTF-8 JSON. Each connection gets a type-1 match setup for the
// next configured user (the configuration as GameServer's); Ride sends a line of ride data as type 2 to every
// connection (or a group a connection); type-3 slope commands from the game are logged and kept in Slopes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public class CompanionApp : IDisposable
    {
        readonly JObject config;
        readonly TcpListener listener;
        readonly List<Socket> clients = new List<Socket>();
        int next;

        /// <summary>The JSON of each slope command received.</summary>
        public readonly List<string> Slopes = new List<string>();

        public CompanionApp(JObject config, int port)
        {
            this.config = config;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        void Accept()
        {
            while (true)
            {
                Socket c;
                try { c = listener.AcceptSocket(); } catch (Exception) { return; }
                JToken user = config["users"][next++ % ((JArray)config["users"]).Count], match = config["match"];
                var setup = new JObject { { "matchId", match["matchId"] }, { "matchLoop", match["matchLoop"] }, { "matchMiles", match["matchMiles"] },
                    { "matchType", match["matchType"] }, { "roleType", user["roleType"] }, { "user", user }, { "devices", user["devices"] } };
                Console.WriteLine("companion app: setup for " + user["nickname"]);
                lock (clients) clients.Add(c);
                Send(c, 1, setup);
                new Thread(() => Read(c)) { IsBackground = true }.Start();
            }
        }

        void Read(Socket c)
        {
            byte[] buffer = new byte[4096];
            int have = 0, n;
            try
            {
                while ((n = c.Receive(buffer, have, buffer.Length - have, SocketFlags.None)) > 0)
                {
                    for (have += n; have >= 6 && buffer[0] == 0xBD; )
                    {
                        int length = buffer[1] << 24 | buffer[2] << 16 | buffer[3] << 8 | buffer[4];
                        if (have < length) break;
                        string json = Encoding.UTF8.GetString(buffer, 6, length - 6);
                        Console.WriteLine("companion app: type " + buffer[5] + " " + json);
                        if (buffer[5] == 3) lock (Slopes) Slopes.Add(json);
                        have -= length;
                        Buffer.BlockCopy(buffer, length, buffer, 0, have);
                    }
                }
            }
            catch (Exception) { }
            lock (clients) clients.Remove(c);
            c.Close();
        }

        /// <summary>A line of ride data, "speed cadence power heart" (missing values are 0), to every connection; groups
        /// split by ';' go one each to the connections in the order they came, the last group to any further ones.</summary>
        public void Ride(string line)
        {
            string[] groups = line.Split(';');
            List<Socket> all;
            lock (clients) all = new List<Socket>(clients);
            for (int n = 0; n < all.Count; n++)
            {
                string[] v = groups[Math.Min(n, groups.Length - 1)].Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                Func<int, float> at = i => i < v.Length ? float.Parse(v[i], CultureInfo.InvariantCulture) : 0f;
                Send(all[n], 2, new JObject { { "speed", at(0) }, { "cadence", at(1) }, { "power", (int)at(2) }, { "heart", (int)at(3) } });
            }
        }

        static void Send(Socket c, int type, JToken json)
        {
            byte[] data = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            byte[] frame = new byte[6 + data.Length];
            frame[0] = 0xBD;
            for (int i = 0; i < 4; i++) frame[1 + i] = (byte)(frame.Length >> (24 - 8 * i));
            frame[5] = (byte)type;
            Buffer.BlockCopy(data, 0, frame, 6, data.Length);
            try { lock (c) c.Send(frame); }
            catch (Exception) { }
        }

        public void Dispose()
        {
            listener.Stop();
            lock (clients) foreach (Socket c in clients) c.Close();
        }
    }
}
