/*
 * Runs a four-line PowerShell script end to end through RemoteDebuggerServer and its console
 * client, checking breakpoints, stepping, evaluation, output and shutdown. The constructor wires
 * every server event into shared collections. Stops feed a blocking queue that Next drains, while
 * start, breakpoint-added and resume events are logged as strings in the order they arrive. Each
 * test sends BarCommand values to move the session on, then EndedAndClientGone confirms that
 * DebugEnded fired and that no client process remains. Dispose stops any session a failed test
 * left open.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Debugger.Common;
using PSRemoteDebug;
using Xunit;

namespace Tests
{
    public class RemoteDebuggerTests : IDisposable
    {
        /// <summary>
        /// The numbers beside each line are zero-based indexes, and the breakpoint used below is
        /// index 2, where $x is already 5.
        /// </summary>
        const string Script =
            "$x = 5\n" +                  // 0
            "Write-Host \"hello\"\n" +    // 1
            "$y = $x * 2\n" +             // 2
            "\"y is $y\"\n";              // 3

        /// <summary>
        /// Collects every text the server traces, normal or error alike, so a test can search it
        /// afterwards; each write takes a lock on Lines.
        /// </summary>
        class Tracert : ITracert
        {
            public readonly List<string> Lines = new List<string>();
            public void Write(string text) { lock (Lines) Lines.Add(text); }
            public void WriteLine(string text) { Write(text); }
            public void WriteError(string errorText) { Write(errorText); }
            public void WriteErrorLine(string errorText) { Write(errorText); }
            public void Clear() { }
        }

        // The IDE's side of the server
        readonly RemoteDebuggerServer server = RemoteDebuggerServer.NewRemoteDebuggerServer(null);
        /// <summary>
        /// BreakpointHit pushes each stop here, and Next blocks on it, so a test waits for the
        /// script instead of polling.
        /// </summary>
        readonly BlockingCollection<IBreakPointInfo> stops = new BlockingCollection<IBreakPointInfo>();
        readonly List<string> events = new List<string>();
        readonly List<string> output = new List<string>();
        readonly Tracert tracert = new Tracert();
        /// <summary>
        /// Set by DebugEnded; Dispose and EndedAndClientGone read it to learn whether the session
        /// has finished.
        /// </summary>
        readonly ManualResetEvent ended = new ManualResetEvent(false);

        public RemoteDebuggerTests()
        {
            server.Tracert = tracert;
            server.GetSource += (IDebugger sender, out string source) => source = Script;
            // The startup hook sets the only breakpoint, so each test's first stop is at index 2
            // and the event log begins with starting, then added 2.
            server.SetBreakpointOnStartup += (s, e) => server.AddBreakpoint(2);
            server.BreakpointAdded += (s, location) => events.Add("added " + location.LineNumber);
            server.BreakpointHit += (s, info) => stops.Add(info);
            // The resume event carries the stop being left, so stepping from index 2 and then
            // continuing from index 3 logs resumed 2 and resumed 3.
            server.ResumeFromBreakpoint += (s, info) => events.Add("resumed " + info.Location.LineNumber);
            server.WriteToOutPut += (s, data) => { lock (output) output.AddRange(data.Select(d => d.ToString())); };
            server.DebugStarting += (s, e) => events.Add("starting");
            server.DebugEnded += (s, e) => ended.Set();
        }

        public void Dispose()
        {
            // WaitOne(0) only tests the signal. A test that failed mid-session still sends Stop
            // and gets up to 20 seconds to wind down, so the next test does not meet a running
            // session.
            if (!ended.WaitOne(0))
            {
                server.ProcessCommand(BarCommand.Stop);
                ended.WaitOne(20000);
            }
        }

        IBreakPointInfo Next()
        {
            IBreakPointInfo stop;
            // Waits up to 60 seconds; a timeout fails the test with the message no stop instead of
            // hanging.
            Assert.True(stops.TryTake(out stop, 60000), "no stop");
            return stop;
        }

        static bool ClientRuns()
        {
            // Scans each /proc entry's cmdline for the client executable name. Entries without a
            // readable cmdline, such as non-process folders or processes that exit mid-scan, throw
            // IOException or UnauthorizedAccessException and are skipped.
            foreach (string process in Directory.GetDirectories("/proc"))
            {
                try
                {
                    if (File.ReadAllText(Path.Combine(process, "cmdline")).Contains("PowerShellDebuggerConsoleClient.exe")) return true;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return false;
        }

        void EndedAndClientGone()
        {
            Assert.True(ended.WaitOne(30000), "DebugEnded was not raised");
            // The client can outlive DebugEnded briefly, so this polls up to 100 times at 100 ms,
            // about 10 seconds, before the final check.
            for (int i = 0; i < 100 && ClientRuns(); i++) Thread.Sleep(100);
            Assert.False(ClientRuns(), "the console client still runs");
        }

        [Fact]
        public void DebugsThroughTheConsoleClient()
        {
            server.ProcessCommand(BarCommand.Continue);

            IBreakPointInfo hit = Next();
            Assert.True(server.IsRunning());
            Assert.Equal(2, hit.Location.LineNumber);
            Assert.Equal("5", hit.LocalMembers.Single(m => m.MemberName == "x").ValueToString());
            Assert.Equal("Debug: line 3", hit.CallStack.First());
            // Eval runs in the stopped scope, where $x is 5, so $x + 1 gives 6.
            Assert.Equal("6", hit.Eval("$x + 1").ToString());
            Assert.Equal(new[] { 2 }, server.GetBreakpoints().Select(b => b.LineNumber));
            server.ProcessCommand(BarCommand.StepInto);

            IBreakPointInfo step = Next();
            Assert.Equal(3, step.Location.LineNumber);
            server.ProcessCommand(BarCommand.Continue);
            EndedAndClientGone();
            // Both outputs arrive in script order; y is 10 comes from $y = 5 * 2 and is also sent
            // to the tracer.
            Assert.Equal(new[] { "hello" + Environment.NewLine, "y is 10" + Environment.NewLine }, output);
            Assert.Contains("y is 10" + Environment.NewLine, tracert.Lines);
            Assert.Equal(new[] { "starting", "added 2", "resumed 2", "resumed 3" }, events);
        }

        [Fact]
        public void StopEndsTheClient()
        {
            server.ProcessCommand(BarCommand.Continue);
            Next();
            // Stopping at index 2 ends the session before index 3 could print y is 10.
            server.ProcessCommand(BarCommand.Stop);
            EndedAndClientGone();
            Assert.False(server.IsRunning());
            Assert.DoesNotContain("y is 10" + Environment.NewLine, output);
        }
    }
}
