using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Example;
using GameNetcodeStuff;
using Xunit;

// The engine is one per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JujutsuCompany.Tests
{
    /// <summary>
    /// The plug-in is loaded once for the run, as BepInEx loads it once per game. Each test plays
    /// a session of its own: hosted here on a free port, or joined to a host in another process.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        static readonly StringWriter log = new StringWriter();
        protected static readonly string DataDir = NewDir();

        /// <summary>Everything printed since the run began, the plug-in's log included.</summary>
        protected static string Log { get { lock (log) return log.ToString(); } }

        Session game;
        HostProcess host;

        /// <summary>This process's game, hosted here unless the test joined another.</summary>
        protected Session Game { get => game; set => game = value; }
        protected PlayerControllerB Me => Game.Local;

        static GameTest()
        {
            Console.SetOut(TextWriter.Synchronized(log));
            Session.Load(DataDir);
        }

        protected GameTest() { game = new Session(0, false); }

        protected static string NewDir() => Path.Combine(Path.GetTempPath(), "jjk-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>Every grade roll from now gives g: the four chances are set, and they rescale on the next frame.</summary>
        protected void RollAlways(Grade g)
        {
            var chances = new[] { Cfg.ChanceLow, Cfg.ChanceModerate, Cfg.ChanceHigh, Cfg.ChanceSixEyes };
            for (int i = 0; i < chances.Length; i++) chances[i].Entry.Value = (int)g == i + 1 ? 100 : 0;
            Game.Run(0.1f);
        }

        /// <summary>The host spawns the named enemy at the point, as the start's spawn command does.</summary>
        protected EnemyAI Spawn(string name, float x, float y, float z)
        {
            Game.Execute(string.Format(CultureInfo.InvariantCulture, "spawn {0} {1} {2} {3}", name, x, y, z));
            return Game.Rounds.SpawnedEnemies.Last();
        }

        /// <summary>A loose item in the level's props, placed as the start's item command does.</summary>
        protected GrabbableObject Item(string name, UnityEngine.Vector3 at)
        {
            Game.Execute(string.Format(CultureInfo.InvariantCulture, "item {0} {1} {2} {3}", name, at.x, at.y, at.z));
            return Game.Items.Last();
        }

        /// <summary>Starts the example as a host in its own process and joins it from here.</summary>
        protected HostProcess JoinNewHost(string config = null, params string[] hostFirst)
        {
            game.End();
            host = HostProcess.Start(config);
            foreach (var line in hostFirst) host.Send(line);
            host.Send("show");
            host.WaitFor("player Player0", () => { });
            game = new Session(host.Port, true);
            return host;
        }

        /// <summary>Plays frames in real time until the condition holds (messages from another process take time).</summary>
        protected void Until(Func<bool> condition, double seconds = 10)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out waiting");
                Game.Run(Example.Session.Frame);
                System.Threading.Thread.Sleep(5);
            }
        }

        public virtual void Dispose()
        {
            game?.End();
            host?.Dispose();
            Cfg.ResetAll();
        }
    }

    /// <summary>The start (example) playing in a process of its own, driven by its standard input.</summary>
    public class GameProcess : IDisposable
    {
        readonly Process process;
        readonly StringWriter output = new StringWriter();

        public GameProcess(string args)
        {
            process = Process.Start(new ProcessStartInfo("dotnet", $"{typeof(Example.Program).Assembly.Location} {args}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            });
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.WriteLine(e.Data); };
            process.BeginOutputReadLine();
        }

        /// <summary>A player joining the game hosted on the port; this process's frames run while it connects.</summary>
        public static GameProcess Join(ushort port, Action step)
        {
            var p = new GameProcess($"--join {port} --data {Path.Combine(Path.GetTempPath(), "jjk-client-" + Guid.NewGuid().ToString("N"))}");
            p.WaitFor("Joined the game", step);
            return p;
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public void Send(string line) => process.StandardInput.WriteLine(line);

        /// <summary>Waits (stepping this process's frames) until the other process has printed the text.</summary>
        public void WaitFor(string text, Action step, double seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (!Output.Contains(text))
            {
                if (clock.Elapsed.TotalSeconds > seconds || process.HasExited)
                    throw new TimeoutException($"never printed \"{text}\":\n{Output}");
                step();
                System.Threading.Thread.Sleep(5);
            }
        }

        /// <summary>Sends the command every half second until its answer holds the text (the other game
        /// may not have received the news yet).</summary>
        public void Expect(string command, string text, Action step)
        {
            Send(command);
            var clock = Stopwatch.StartNew();
            WaitFor(text, () =>
            {
                if (clock.Elapsed.TotalSeconds > 0.5) { Send(command); clock.Restart(); }
                step();
            });
        }

        public void Dispose()
        {
            try { Send("quit"); process.WaitForExit(5000); } catch { }
            if (!process.HasExited) process.Kill();
        }
    }

    /// <summary>The start hosting a game in a process of its own.</summary>
    public sealed class HostProcess : GameProcess
    {
        public ushort Port { get; }

        HostProcess(ushort port, string dir) : base($"--host {port} --data {dir}") { Port = port; }

        public static HostProcess Start(string config)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string dir = Path.Combine(Path.GetTempPath(), "jjk-host-" + Guid.NewGuid().ToString("N"));
            if (config != null)
            {
                Directory.CreateDirectory(Path.Combine(dir, "config"));
                File.WriteAllText(Path.Combine(dir, "config", Plugin.GUID + ".cfg"), config);
            }
            var host = new HostProcess(port, dir);
            host.WaitFor("Hosting on port", () => { });
            return host;
        }
    }
}
