/*
 * Builds one VersionInfo from up to two command-line arguments, falling back to defaults, attaches
 * a fixed two-file list and prints a header line followed by one source, target and size line per
 * file.
 */
using System;
using System.Collections.Generic;
using Update;

namespace Update.Example
{
    // Describes a version with two files and prints it.
    class Program
    {
        static void Main(string[] args)
        {
            // Arguments are positional: a single argument replaces only the number "1.0.1", and
            // the description keeps its default.
            var version = new VersionInfo
            {
                Number = args.Length > 0 ? args[0] : "1.0.1",
                Content = args.Length > 1 ? args[1] : "Fixes the lobby's player list",
                Files = new List<UpdateFile>
                {
                    new UpdateFile { Source = "update/1.0.1/Game.exe", Target = "Game.exe", Size = 1048576 },
                    new UpdateFile { Source = "update/1.0.1/Data/track.unity3d", Target = "Data/track.unity3d", Size = 524288 }
                }
            };
            Console.WriteLine("Version " + version.Number + ": " + version.Content);
            foreach (UpdateFile file in version.Files)
                Console.WriteLine(file.Source + " -> " + file.Target + " (" + file.Size + " bytes)");
        }
    }
}
