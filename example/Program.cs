// Console start: one game session on the stand-ins, played from standard input.
using System;
using System.IO;

namespace CozyRoom.Example
{
    public static class Program
    {
        private const string Usage =
            "actions, one per line: frames N | wait <seconds> [text] | key <name> | click <label> | slide <value> | scroll <notches> | buttons | interact <objectName> | look <objectName> | " +
            "terminal <text> | hold <itemName> | goto <x> <y> <z> | face <pitch> <yaw> | save | leave | fired | quit";

        public static int Main(string[] args)
        {
            // Without --data, the session uses run-data under the current directory.
            string data = Path.Combine(Directory.GetCurrentDirectory(), "run-data");
            int port = 0;
            bool join = false;
            // Stopping at i + 1 means a flag given last with no value after it is ignored.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--data") data = args[i + 1];
                // The last --host or --join wins; "--join 7777" joins port 7777.
                if (args[i] == "--host" || args[i] == "--join") { port = int.Parse(args[i + 1]); join = args[i] == "--join"; }
            }

            GameHost host = GameHost.Start(data, port, join);
            Console.WriteLine("[host] data folder " + host.DataDir + "; " + host.Plugins.Count + " plug-in(s) loaded");
            Console.WriteLine("[host] " + Usage);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with '#' are skipped, so input files can carry
                // remarks.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Echoed actions start with "> " and results with "[host] ", and Wait ignores both
                // kinds of line.
                Console.WriteLine("> " + line);
                string result;
                try { result = host.Run(line); }
                catch (Exception e) { result = "action failed: " + e; }
                Console.WriteLine("[host] " + result);
                if (line.Equals("quit", StringComparison.OrdinalIgnoreCase)) return 0;
            }
            // When input runs out, the session still gets its quit.
            host.Quit();
            return 0;
        }
    }
}
