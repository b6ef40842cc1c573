using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;

namespace QuataZo.Example
{
    /// <summary>
    /// Plays Unity's part: loads the scene named by the first argument (default "Title") and runs
    /// frames at 30 a second, while it reads commands from standard input, one a line:
    /// key NAME · hold NAME SECONDS · click TEXT · clickat X Y · type N TEXT · slide N VALUE ·
    /// wait SECONDS · screen · quit. It ends when they end.
    /// </summary>
    static class Program
    {
        /// <summary>After a command, the frame that answers it and one that draws the result.</summary>
        static readonly float Settle = Host.FrameSeconds * 1.5f;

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
            var commands = new BlockingCollection<string>();
            new Thread(() =>
            {
                string read;
                while ((read = Console.ReadLine()) != null) commands.Add(read);
                commands.CompleteAdding();
            }) { IsBackground = true }.Start();

            Host.Boot(args.Length > 0 ? args[0] : "Title");
            var clock = Stopwatch.StartNew();
            float busyUntil = Settle;    // game time until which the next command waits
            string held = null;
            for (long frame = 1; !Host.QuitRequested; frame++)
            {
                if (Time.time >= busyUntil)
                {
                    if (held != null) { Host.Hold(held, false); held = null; }
                    else if (commands.TryTake(out string line)) busyUntil = Run(line.Trim(), ref held);
                    else if (commands.IsCompleted) break;
                }
                Host.Frame();
                int due = (int)(frame * Host.FrameSeconds * 1000) - (int)clock.ElapsedMilliseconds;
                if (due > 0) Thread.Sleep(due);
            }
            if (!Host.QuitRequested) Application.Quit();
        }

        /// <summary>Carries out one command; returns the game time until which the next one waits.</summary>
        static float Run(string line, ref string held)
        {
            string[] w = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return Time.time;
            string rest = line.Substring(w[0].Length).Trim();
            bool found = true;
            switch (w[0])
            {
                case "key": Host.Press(rest); break;
                case "hold": Host.Hold(held = w[1], true); return Time.time + float.Parse(w[2]);
                case "click": found = Host.Click(rest); break;
                case "clickat": found = Host.ClickAt(float.Parse(w[1]), float.Parse(w[2])); break;
                case "type": found = Host.Type(int.Parse(w[1]), w.Length > 2 ? w[2] : ""); break;
                case "slide": found = Host.Slide(int.Parse(w[1]), float.Parse(w[2])); break;
                case "wait": return Time.time + float.Parse(rest);
                case "screen": Console.WriteLine(Host.Screen()); break;
                case "quit": Application.Quit(); break;
                default: Console.WriteLine("unknown command: " + line); break;
            }
            if (!found) Console.WriteLine("nothing on screen for: " + line);
            return Time.time + Settle;
        }
    }
}
