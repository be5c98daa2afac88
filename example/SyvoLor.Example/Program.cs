using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SyvoLor.Example
{
    /// <summary>
    /// Runs the plug-in in one singleplayer level and prints its log and what the player sees.
    ///   --role NAME            the role chosen in the config (Role / Your selected role)
    ///   --language EN|RU       the interface language (General / Language)
    ///   --set Section.Key=V    any other config setting
    ///   --level Level|Shop     the level to start (default Level)
    ///   --press KEY@FRAME      a key pressed at a frame of the level
    ///   --hold KEY@FROM-TO     a key held over frames
    ///   --frames N             frames to run (default 120, 60 a second)
    ///   --data DIR             where BepInEx keeps its files (default: a new temporary folder)
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var settings = new Dictionary<string, string>();
            var keys = new List<(KeyCode Key, int From, int To)>();
            string level = "Level";
            string data = null;
            int frames = 120;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--role": settings["Role.Your selected role"] = value; break;
                    case "--language": settings["General.Language"] = value; break;
                    case "--set":
                        int split = value.IndexOf('=');
                        settings[value.Substring(0, split)] = value.Substring(split + 1);
                        break;
                    case "--level": level = value; break;
                    case "--data": data = value; break;
                    case "--frames": frames = int.Parse(value); break;
                    case "--press":
                    case "--hold":
                        string[] parts = value.Split('@', '-');
                        int from = int.Parse(parts[1]);
                        keys.Add(((KeyCode)Enum.Parse(typeof(KeyCode), parts[0], true), from, parts.Length > 2 ? int.Parse(parts[2]) : from));
                        break;
                    default:
                        Console.Error.WriteLine("Unknown option " + args[i]);
                        return 2;
                }
            }

            GameHost host = GameHost.Boot(settings, dataPath: data);
            host.StartLevel(level);
            int start = host.Frame;
            Report(host, "level started");
            for (int frame = 1; frame <= frames; frame++)
            {
                foreach (var key in keys.Where(key => key.From == frame))
                    HostLoop.SetKey(key.Key, true);
                foreach (var key in keys.Where(key => key.To + 1 == frame))
                    HostLoop.SetKey(key.Key, false);
                host.Tick();
                if (keys.Any(key => key.From == frame))
                    Report(host, $"frame {frame}, after {string.Join(", ", keys.Where(key => key.From == frame).Select(key => key.Key))}");
            }
            Report(host, $"frame {frames}");

            Console.WriteLine("== Log");
            foreach (string line in host.Log)
                Console.WriteLine(line);
            return host.Errors.Any() ? 1 : 0;
        }

        private static void Report(GameHost host, string when)
        {
            Console.WriteLine($"== {when}");
            PlayerHealth health = host.Player.playerHealth;
            Console.WriteLine($"health {health.health}/{health.maxHealth}, stamina {host.Controller.EnergyCurrent:0.#}/{host.Controller.EnergyStart:0.#}, " +
                $"sprint speed {host.Controller.SprintSpeed:0.##}, {(host.Player.deadSet ? "dead" : "alive")}");
            foreach (string line in host.Screen())
                Console.WriteLine("  " + line.Replace("\n", "\n  "));
        }
    }
}
