using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;

namespace QuataZo.Example
{
    /// <summary>
    /// Plays Unity's part: loads the scene named by the first argument (default "Title"), runs
    /// frames at 30 a second, and reads commands from standard input, one a line:
    /// key NAME · hold NAME SECONDS · click TEXT · clickat X Y · type N TEXT · slide N VALUE ·
    /// wait SECONDS · screen · quit.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Host.SceneLoader = scene =>
            {
                if (scene == "Title") new GameObject("Title").AddComponent<TitleMenu>();
                else if (scene == "BattleTest") new GameObject("BattleTest").AddComponent<QuataZo.Combat.BattleTest>();
                else new GameObject("GameManager").AddComponent<GameManager>();
            };
            Host.Boot(args.Length > 0 ? args[0] : "Title");
            Frames(1);
            string line;
            while (!Host.QuitRequested && (line = Console.ReadLine()) != null)
            {
                string[] w = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0 || w[0].StartsWith("#")) continue;
                string rest = line.Trim().Substring(w[0].Length).Trim();
                switch (w[0])
                {
                    case "key": Host.Press(rest); Frames(1); break;
                    case "hold":
                        Host.Hold(w[1], true);
                        Wait(float.Parse(w[2]));
                        Host.Hold(w[1], false);
                        Frames(1);
                        break;
                    case "click": Report(Host.Click(rest), line); Frames(1); break;
                    case "clickat": Report(Host.ClickAt(float.Parse(w[1]), float.Parse(w[2])), line); Frames(1); break;
                    case "type": Report(Host.Type(int.Parse(w[1]), w.Length > 2 ? w[2] : ""), line); Frames(1); break;
                    case "slide": Report(Host.Slide(int.Parse(w[1]), float.Parse(w[2])), line); Frames(1); break;
                    case "wait": Wait(float.Parse(rest)); break;
                    case "screen": Console.WriteLine(Host.Screen()); break;
                    case "quit": Application.Quit(); break;
                    default: Console.WriteLine("unknown command: " + line); break;
                }
            }
            if (!Host.QuitRequested) Application.Quit();
        }

        static void Report(bool found, string line)
        {
            if (!found) Console.WriteLine("nothing on screen for: " + line);
        }

        /// <summary>Runs frames for that many seconds of game time, at 30 a second of real time.</summary>
        static void Wait(float seconds) => Frames(Mathf.Max(1, Mathf.RoundToInt(seconds / Host.FrameSeconds)));

        static void Frames(int count)
        {
            var clock = Stopwatch.StartNew();
            for (int i = 0; i < count; i++)
            {
                Host.Frame();
                int due = (int)((i + 1) * Host.FrameSeconds * 1000) - (int)clock.ElapsedMilliseconds;
                if (due > 0) Thread.Sleep(due);
            }
        }
    }
}
