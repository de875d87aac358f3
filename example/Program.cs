using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The start: loads the plug-in as BepInEx would, hosts or joins a game on this machine, and
    /// plays it at 60 frames a second, one command a line from standard input.
    /// Usage: [--host PORT | --join PORT] [--data DIR]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            ushort port = 7777;
            bool join = false;
            string data = Path.Combine(Directory.GetCurrentDirectory(), "game-data");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--host": port = ushort.Parse(args[i + 1]); break;
                    case "--join": port = ushort.Parse(args[i + 1]); join = true; break;
                    case "--data": data = args[i + 1]; break;
                    default: Console.Error.WriteLine("usage: [--host PORT | --join PORT] [--data DIR]"); return 2;
                }
            }

            Session.Load(data);
            var session = new Session(port, join);
            Console.WriteLine(join ? $"Joined the game on port {port} as {session.Local.playerUsername}." : $"Hosting on port {session.Network.Port}.");
            Console.WriteLine("Commands: land, orbit, type TEXT, press/release/tap KEY, wait SECONDS, goto X Y Z, look X Y Z, spawn NAME X Y Z, wave, item NAME X Y Z, grab, menu, set N VALUE, click N, hurt N [CAUSE], save, fired, show, quit");

            // Lines are read on their own thread; the game keeps running between them.
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string l;
                while ((l = Console.ReadLine()) != null) lines.Add(l);
                lines.Add("quit");
            }) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            double next = 0;
            while (true)
            {
                while (lines.TryTake(out string line))
                {
                    string answer;
                    try { answer = session.Execute(line); }
                    catch (Exception e) { answer = "error: " + e.Message; }
                    if (answer.Length > 0) Console.WriteLine(answer);
                    if (line.Trim() == "quit") return 0;
                }
                EngineLoop.Step(Session.Frame);
                next += Session.Frame;
                double ahead = next - clock.Elapsed.TotalSeconds;
                if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
                else if (ahead < -1) next = clock.Elapsed.TotalSeconds;
            }
        }
    }
}
