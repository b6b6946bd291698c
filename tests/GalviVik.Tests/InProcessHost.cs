/*
 * Runs the game host inside the test process on a background thread that calls Program.Start once,
 * then loops: each pass takes at most one queued work item, invokes it if it is an Action, and
 * runs one Program.Frame, which gets the item if it is a string line. The loop ends when Frame
 * returns non-null. Console output is split into lines for Output, and the constructor blocks
 * until Alice has spawned.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace GalviVik.Tests
{
    [CollectionDefinition("in-process")]
    public class InProcessCollection : ICollectionFixture<InProcessHost> { }

    /// <summary>
    /// Alice hosting Midgard inside the test process: the GameHost program's own start and frames,
    /// on a loop thread of its own, so tests can also run mod code on that thread between frames.
    /// </summary>
    public sealed class InProcessHost : GameConsole, IDisposable
    {
        private readonly BlockingCollection<object> _work = new BlockingCollection<object>();
        internal readonly int Port = GameHostProcess.FreePort();
        internal readonly string Data = GameHostProcess.NewDataFolder();

        public InProcessHost()
        {
            // Set before the thread starts, so no line printed during Program.Start is lost.
            Console.SetOut(new LineWriter(this));
            new Thread(() =>
            {
                Program.Start(new[] { "--world", "Midgard", "--name", "Alice", "--port", Port.ToString(), "--data", Data }
                    .Concat(TradeWindowTests.AliceItems).ToArray());
                while (true)
                {
                    // Waits at most 20 ms, so frames keep running with an empty queue; work is
                    // then null.
                    _work.TryTake(out object work, 20);
                    (work as Action)?.Invoke();
                    // Actions and empty passes give Frame null; only string lines reach it as
                    // commands.
                    if (Program.Frame(work as string) != null)
                        return;
                }
            }) { IsBackground = true }.Start();
            WaitFor("[host] Alice spawned");
        }

        internal override void Send(string line) => _work.Add(line);

        /// <summary>Runs the code on the game's thread, between two frames, and returns its result.</summary>
        internal T Run<T>(Func<T> code)
        {
            T result = default;
            using ManualResetEventSlim done = new ManualResetEventSlim();
            _work.Add(new Action(() => { result = code(); done.Set(); }));
            // The result is read only after done is set; after 10 s without it the assertion
            // throws.
            Assert.True(done.Wait(10000));
            return result;
        }

        public void Dispose() => Send("quit");

        private sealed class LineWriter : TextWriter
        {
            private readonly InProcessHost _host;
            private readonly StringBuilder _line = new StringBuilder();

            public LineWriter(InProcessHost host) => _host = host;
            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                // Dropping '\r' makes CRLF and LF give the same line; text with no trailing
                // newline stays buffered.
                if (value == '\n')
                {
                    _host.Output(_line.ToString());
                    _line.Clear();
                }
                else if (value != '\r')
                {
                    _line.Append(value);
                }
            }
        }
    }
}
