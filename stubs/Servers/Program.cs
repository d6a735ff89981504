// Starts the stand-in servers on loopback: the web server for scene bundles, images and the game's
// HTTP API. Arguments: [--www DIR] [--web PORT]. Runs until its input ends.
using System;
using System.Collections.Generic;

namespace Servers
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var options = new Dictionary<string, string> { { "--www", "www" }, { "--web", "8090" } };
            for (int i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
            using (var web = new WebServer(options["--www"], int.Parse(options["--web"])))
            {
                Console.WriteLine("web server " + web.Url + " serving " + options["--www"]);
                while (Console.ReadLine() != null) { }
            }
        }
    }
}
