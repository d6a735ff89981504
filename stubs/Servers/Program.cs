// Starts the stand-in servers on loopback: the web server for scene bundles, images and the game's
// HTTP API; with --config FILE also the companion app (127.0.0.1:8721), the game server's lobby
// (127.0.0.1:8080) and race ports (8084 match, 8085 park) from that configuration, and the notice API
// on the web server. Arguments:
// [--www DIR] [--web PORT] [--config FILE]. Each input line is ride data for the companion app
// ("speed cadence power heart"); runs until its input ends.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var options = new Dictionary<string, string> { { "--www", "www" }, { "--web", "8090" }, { "--config", null } };
            for (int i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
            CompanionApp app = null;
            GameServer lobby = null, match = null, park = null;
            using (var web = new WebServer(options["--www"], int.Parse(options["--web"])))
            {
                Console.WriteLine("web server " + web.Url + " serving " + options["--www"]);
                if (options["--config"] != null)
                {
                    JObject config = JObject.Parse(File.ReadAllText(options["--config"]));
                    app = new CompanionApp(config, 8721);
                    lobby = new GameServer(config, 8080);
                    match = new RaceServer(config, 8084);
                    park = new RaceServer(config, 8085);
                    web.Routes["/bikegame/index.php"] = lobby.Notice;
                    Console.WriteLine("companion app 127.0.0.1:8721, game server 127.0.0.1:8080 (race 8084, park 8085), from " + options["--config"]);
                }
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    try { if (app != null) app.Ride(line); }
                    catch (FormatException) { Console.WriteLine("ride data: speed cadence power heart"); }
                }
                if (app != null) app.Dispose();
                if (lobby != null) { lobby.Dispose(); match.Dispose(); park.Dispose(); }
            }
        }
    }
}
