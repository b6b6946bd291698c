/*
 * Collects every line a game prints into a locked list with a read cursor. WaitFor moves the
 * cursor forward, so successive waits match successive lines. Screen asks for a fresh screen dump
 * and keeps only its "[screen]" lines, and ScreenShows repeats that until the text appears.
 * GameHostProcess starts GameHost.dll under dotnet with redirected input and output, fills the
 * list from the asynchronous output reader, and its Host and Join factories return only once the
 * game reports it is ready. Dispose asks the game to quit and kills it if it has not exited in
 * time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace GalviVik.Tests
{
    /// <summary>A running game's console: lines in, output lines read back.</summary>
    public abstract class GameConsole
    {
        /// <summary>
        /// Filled from the process's output thread and read from the test thread, so every access
        /// locks it.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Index of the first line not yet consumed by WaitFor. A match consumes that line and
        /// every line before it. With lines A, B, C, WaitFor("B") sets it to 2, and a later
        /// WaitFor("A") times out.
        /// </summary>
        private int _read;

        internal abstract void Send(string line);

        protected void Output(string line)
        {
            lock (_lines)
                _lines.Add(line);
        }

        /// <summary>Waits for the next output line, after those already read, that contains the text.</summary>
        internal string WaitFor(string text, int seconds = 20)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                lock (_lines)
                {
                    for (; _read < _lines.Count; _read++)
                        if (_lines[_read].Contains(text))
                            return _lines[_read++];
                }
                Thread.Sleep(20);
            }
            // Assert.Fail throws, so the return below is never reached; the message lists all
            // lines, read or not.
            lock (_lines)
                Assert.Fail($"No \"{text}\" in:\n{string.Join("\n", _lines)}");
            return null;
        }

        /// <summary>
        /// Searches all lines regardless of the read cursor and consumes nothing.
        /// </summary>
        internal bool Printed(string text)
        {
            lock (_lines)
                return _lines.Any(l => l.Contains(text));
        }

        /// <summary>The screen's lines, from a `screen` action.</summary>
        internal string Screen()
        {
            // Taken before sending, so only lines printed for this request are kept; waiting for
            // the end marker also moves the cursor past them.
            int start;
            lock (_lines)
                start = _lines.Count;
            Send("screen");
            WaitFor("[screen] end");
            lock (_lines)
                return string.Join("\n", _lines.Skip(start).Where(l => l.StartsWith("[screen]")));
        }

        /// <summary>Looks at the screen until it shows the text; returns that screen.</summary>
        internal string ScreenShows(string text, int seconds = 10)
        {
            string screen = "";
            // Polls every 100 ms and returns the first screen containing the text; on timeout the
            // last screen read goes into the failure message.
            for (Stopwatch clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(100))
            {
                screen = Screen();
                if (screen.Contains(text))
                    return screen;
            }
            Assert.Fail($"The screen never showed \"{text}\":\n{screen}");
            return null;
        }
    }

    /// <summary>One stubs/GameHost process, as a player starts it.</summary>
    internal sealed class GameHostProcess : GameConsole, IDisposable
    {
        private readonly Process _process;

        internal GameHostProcess(string data, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GameHost.dll"));
            // The data folder is always passed last, after the caller's arguments.
            foreach (string arg in args.Concat(new[] { "--data", data }))
                start.ArgumentList.Add(arg);
            _process = Process.Start(start);
            // A null Data marks the end of the stream and is dropped. The handler is attached
            // before BeginOutputReadLine so no line is missed.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) Output(e.Data); };
            _process.BeginOutputReadLine();
        }

        /// <summary>Hosts the world Midgard with a local player (--dedicated in extra: none), once it listens.</summary>
        internal static GameHostProcess Host(int port, string name, params string[] extra) => HostIn(NewDataFolder(), port, name, extra);

        internal static GameHostProcess HostIn(string data, int port, string name, params string[] extra)
        {
            GameHostProcess host = new GameHostProcess(data, new[] { "--world", "Midgard", "--port", port.ToString(), "--name", name }.Concat(extra).ToArray());
            // Returns only after the host prints its hosted line, so callers can join right away.
            host.WaitFor("[host] World Midgard hosted on");
            return host;
        }

        /// <summary>Joins the server on the port as a player standing at x,z, and waits for the spawn.</summary>
        internal static GameHostProcess Join(int port, string name, string pos, params string[] extra) => JoinIn(NewDataFolder(), port, name, pos, extra);

        internal static GameHostProcess JoinIn(string data, int port, string name, string pos, params string[] extra)
        {
            GameHostProcess player = new GameHostProcess(data,
                new[] { "--join", "127.0.0.1:" + port, "--name", name, "--pos", pos }.Concat(extra).ToArray());
            // Returns after the spawn line, so the player can be sent commands at once.
            player.WaitFor($"[host] {name} spawned");
            return player;
        }

        internal static string NewDataFolder() => Directory.CreateTempSubdirectory("galvivik").FullName;

        internal static int FreePort()
        {
            // Port 0 lets the system pick an unused loopback port, which is then released for a
            // game process to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal override void Send(string line) => _process.StandardInput.WriteLine(line);

        public void Dispose()
        {
            // A process that is still running is asked to quit and given 10 seconds before it is
            // killed.
            if (!_process.HasExited)
            {
                Send("quit");
                if (!_process.WaitForExit(10000))
                    _process.Kill();
            }
            _process.Dispose();
        }
    }
}
