// The start: loads the plug-in in the stand-in game and reads commands from standard input, a line at a
// time. Arguments: [config folder] [world id] [user id] [spawn x] [spawn z].
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Arguments are positional, and a fresh temporary folder named TeamsRoulette-… is made
        /// when no config folder is given; numbers are parsed with the invariant culture, so "2.5"
        /// works in any locale.
        /// </summary>
        public static void Main(string[] args)
        {
            string config = args.Length > 0 ? args[0] : Directory.CreateTempSubdirectory("TeamsRoulette-").FullName;
            using GameHost host = new GameHost(config, args.Length > 1 ? long.Parse(args[1], CultureInfo.InvariantCulture) : 1L,
                args.Length > 2 ? args[2] : "Steam_76561190000000001",
                args.Length > 3 ? Number(args[3]) : 0f, args.Length > 4 ? Number(args[4]) : 5f);
            System.Console.WriteLine("Config folder: " + config);
            for (string line; (line = System.Console.ReadLine()) != null;)
            {
                // Only the first space splits: "join Big Bob" gives the verb "join" and the rest
                // "Big Bob".
                string[] words = line.Trim().Split(' ', 2);
                string rest = words.Length > 1 ? words[1].Trim() : "";
                System.Console.WriteLine("> " + line.Trim());
                try
                {
                    switch (words[0])
                    {
                        // Blank lines, wait and key skip the closing frame because wait and key
                        // step time themselves; quit leaves the loop and disposes the host.
                        case "": continue;
                        case "quit": return;
                        case "wait": host.Wait(Number(rest)); continue;
                        case "key": host.Press(Enum.Parse<KeyCode>(rest, true)); continue;
                        case "click": if (!host.Click(rest)) System.Console.WriteLine("No such button: " + rest); break;
                        case "type": if (!host.Type(rest)) System.Console.WriteLine("No input field is open."); break;
                        // x is the first word and z the last, so "walk 3 4" moves to (3, 0, 4) and
                        // "walk 7" to (7, 0, 7).
                        case "walk": host.Walk(Number(rest.Split(' ')[0]), Number(rest.Split(' ')[^1])); break;
                        case "join": host.Join(rest); break;
                        case "leave": host.Leave(rest); break;
                        case "screen": System.Console.Write(host.Screen()); break;
                        // Any other verb is passed to the console, e.g. "team Bob wolves".
                        default: host.Command(line.Trim()); break;
                    }
                    // One frame runs after each of these commands before the next line is read.
                    host.Wait(GameHost.Frame);
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
                {
                    // A bad number or an unknown key name lands here and the loop goes on; any
                    // other exception ends the program.
                    System.Console.WriteLine("Bad command: " + ex.Message);
                }
            }
        }

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }
}
