using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Debugger.Common;
using PowerShell.Debugger;
using PowerShellDebugger;
using Xunit;

namespace Tests
{
    public class PSDebuggerTests : IDisposable
    {
        const string Script =
            "param($who)\n" +                                       // 0
            "# comment\n" +                                         // 1
            "function Twice($n) {\n" +                              // 2
            "  $r = $n * 2\n" +                                     // 3
            "  $r\n" +                                              // 4
            "}\n" +                                                 // 5
            "$x = 5\n" +                                            // 6
            "$o = [pscustomobject]@{ Name = 'n'; Size = 3 }\n" +    // 7
            "Write-Host \"hi $who\"\n" +                            // 8
            "$y = Twice $x\n" +                                     // 9
            "\"y=$y\"\n";                                           // 10

        // The IDE's side: the stops to answer, the output, the events.
        readonly PSDebugger debugger = new PSDebugger(null);
        readonly BlockingCollection<object> stops = new BlockingCollection<object>();
        readonly List<string> events = new List<string>();
        readonly ManualResetEvent ended = new ManualResetEvent(false);
        // the debugger's thread raises DebugEnded last with new arguments, once it has let go of the engine
        readonly ManualResetEvent finished = new ManualResetEvent(false);
        bool started;
        string source = Script;
        string output = "";

        static PSDebuggerTests()
        {
            // the stand-in powershell.exe lands beside the tests
            Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public PSDebuggerTests()
        {
            debugger.GetSource += (IDebugger sender, out string text) => text = source;
            debugger.WriteToOutPut += (s, data) => { lock (events) output += Text(data); };
            debugger.BreakpointHit += (s, info) => stops.Add(info);
            debugger.ErrorRaised += (s, error) => stops.Add(error);
            debugger.BreakpointAdded += (s, location) => events.Add("added " + location.LineNumber);
            debugger.BreakpointRemoved += (s, location) => events.Add("removed " + location.LineNumber);
            debugger.DebugStarting += (s, e) => { events.Add("starting"); started = true; };
            debugger.DebugStarted += (s, e) => events.Add("started");
            debugger.DebugEnded += (s, e) => { ended.Set(); if (e != DebuggerStateChangedEventArgs.Empty) finished.Set(); };
        }

        public void Dispose()
        {
            // a test that fails at a stop leaves a live session; Stop ends it, and the wait
            // applies only when a session started, so tests that never start do not wait 30 s
            if (debugger.IsRunning())
                debugger.ProcessCommand(BarCommand.Stop);
            if (started)
                finished.WaitOne(30000);
        }

        /// <summary>
        /// flattens output: ColorData becomes its Data, nested sequences are walked, strings are
        /// kept as they are and any other item gets a trailing \n
        /// </summary>
        static string Text(IEnumerable data)
        {
            string text = "";
            foreach (object item in data)
                text += item is ColorData ? Text(new[] { ((ColorData)item).Data }) : item is IEnumerable && !(item is string) ? Text((IEnumerable)item) : item is string ? item : item + "\n";
            return text;
        }

        /// <summary>
        /// the next stop within 30 s; fails when none comes or it is of the other kind (breakpoint
        /// versus error)
        /// </summary>
        T Next<T>()
        {
            object stop;
            Assert.True(stops.TryTake(out stop, 30000), "no stop");
            return Assert.IsAssignableFrom<T>(stop);
        }

        /// <summary>
        /// both events must come: DebugEnded of any kind, then the one with new arguments
        /// </summary>
        void Ended()
        {
            Assert.True(ended.WaitOne(30000), "debugging did not end");
            Assert.True(finished.WaitOne(30000), "the debugger's thread did not end");
        }

        static string Value(ICollection<IMember> members, string name)
        {
            return members.Single(m => m.MemberName == name).ValueToString();
        }

        [Fact]
        public void DebugsAScriptAsAnIdeDrivesIt()
        {
            debugger.Arguments = "'Ann'";
            debugger.AddBreakpoint(9);
            debugger.ProcessCommand(BarCommand.Start);

            IBreakPointInfo hit = Next<IBreakPointInfo>();
            Assert.True(debugger.IsRunning());
            Assert.Equal(9, hit.Location.LineNumber);
            Assert.Equal(BreakpointReason.BreakpointReached, hit.BreakpointReason);
            Assert.Equal("5", Value(hit.LocalMembers, "x"));
            Assert.Equal("Ann", Value(hit.LocalMembers, "who"));
            Assert.Contains(hit.GlobalMembers, m => m.MemberName == "PSVersionTable");
            IMember o = hit.LocalMembers.Single(m => m.MemberName == "o");
            Assert.True(o.HaveChildren());
            Assert.Equal("3", Value(o.ChildMembers(), "Size"));
            Assert.Equal("Debug: line 10", hit.CallStack.First());
            Assert.Equal("6", hit.Eval("$x + 1").ToString());
            Assert.True(hit.Execute("$x = 20"));
            // Execute returns false for a command that raises an error
            Assert.False(hit.Execute("Get-Item /nonexistent"));
            Assert.Equal("hi Ann\n", output);
            ICollection<IMember> locals = hit.LocalMembers;

            debugger.ProcessCommand(BarCommand.Resume);
            Ended();
            // y=40 because x was set to 20 at the stop: Twice 20 gives 40
            Assert.Equal("hi Ann\ny=40\n", output);
            // a variable the IDE kept from the stop still reads once the script has gone on
            Assert.Equal("20", Value(locals, "x"));
            // Distinct, so an event raised more than once does not fail the order check; no
            // removal happens here
            Assert.Equal(new[] { "added 9", "starting", "started" }, events.Distinct());
            Assert.False(debugger.IsRunning());
        }

        [Fact]
        public void BreakpointsAreEnabledOnlyOnCodeLines()
        {
            debugger.AddBreakpoint(1);
            debugger.AddBreakpoint(8);
            debugger.ToggleBreakpoint(8);
            debugger.ToggleBreakpoint(10);
            debugger.AddBreakpoint(10);
            debugger.ProcessCommand(BarCommand.Start);

            IBreakPointInfo hit = Next<IBreakPointInfo>();
            Assert.Equal(10, hit.Location.LineNumber);
            Assert.Equal(new[] { 1, 10 }, debugger.GetBreakpoints().Select(b => b.LineNumber));
            Assert.Equal(new[] { false, true }, debugger.GetBreakpoints().Select(b => b.Enabled));
            debugger.AddBreakpoint(5);
            debugger.RemoveBreakpoint(10);
            Assert.False(debugger.GetBreakpoints().Single(b => b.LineNumber == 5).Enabled);
            // AddBreakpoint on a line that already has one raises no second "added" event
            Assert.Equal(new[] { "added 1", "added 8", "removed 8", "added 10", "added 5", "removed 10" }, events.Where(e => e.StartsWith("added") || e.StartsWith("removed")));
            debugger.ProcessCommand(BarCommand.Resume);
            Ended();

            // the script edited between two runs: line 10 is no longer code, line 1 is
            source = Script.Replace("# comment", "$z = 1").Replace("\"y=$y\"", "# done");
            debugger.AddBreakpoint(10);
            // both events are set by the first run and must be cleared before the second
            ended.Reset();
            finished.Reset();
            debugger.ProcessCommand(BarCommand.Start);
            Assert.Equal(1, Next<IBreakPointInfo>().Location.LineNumber);
            // by line: 1 is now code, 5 is still "}", 10 is now a comment
            Assert.Equal(new[] { true, false, false }, debugger.GetBreakpoints().OrderBy(b => b.LineNumber).Select(b => b.Enabled));
            debugger.ProcessCommand(BarCommand.Resume);
            Ended();
        }

        [Fact]
        public void StepOverPassesAFunctionCall()
        {
            debugger.AddBreakpoint(9);
            debugger.ProcessCommand(BarCommand.Start);
            Next<IBreakPointInfo>();
            debugger.ProcessCommand(BarCommand.StepOver);

            IBreakPointInfo next = Next<IBreakPointInfo>();
            Assert.Equal(10, next.Location.LineNumber);
            Assert.Equal("Debug: line 11", next.CallStack.First());
            Assert.Equal("10", next.Eval("$y").ToString());
            debugger.ProcessCommand(BarCommand.Resume);
            Ended();
        }

        [Fact]
        public void StepIntoEntersAFunctionAndStepOutReturns()
        {
            debugger.AddBreakpoint(9);
            debugger.ProcessCommand(BarCommand.Start);
            Next<IBreakPointInfo>();
            debugger.ProcessCommand(BarCommand.StepInto);

            IBreakPointInfo inside = Next<IBreakPointInfo>();
            Assert.StartsWith("Twice: line", inside.CallStack.First().ToString());
            Assert.Equal("5", Value(inside.LocalMembers, "n"));
            debugger.ProcessCommand(BarCommand.StepOut);

            IBreakPointInfo back = Next<IBreakPointInfo>();
            Assert.Equal(10, back.Location.LineNumber);
            // after StepOut only the script's own frame is left
            Assert.Equal("Debug: line 11", back.CallStack.Single());
            debugger.ProcessCommand(BarCommand.Resume);
            Ended();
        }

        [Fact]
        public void AnErrorWaitsForResume()
        {
            source = "$a = 1\n  Get-Item /nonexistent\n\"after\"\n";
            debugger.ProcessCommand(BarCommand.Start);
            // with no breakpoint set the session still stops once before running; Resume then runs
            // into the error
            Next<IBreakPointInfo>();
            debugger.ProcessCommand(BarCommand.Resume);

            IErrorInfo error = Next<IErrorInfo>();
            Assert.Equal(2, error.ErrorData.ScriptLineNumber);
            // both values count from 1: the second line, and the column after the two spaces of
            // indentation
            Assert.Equal(3, error.ErrorData.OffsetInLine);
            Assert.Equal("Get-Item", error.ErrorData.Command);
            Assert.Contains("Cannot find path", error.ErrorData.ExceptionMessage);
            Assert.Equal("1", error.Eval("$a").ToString());
            // the script waits at the error, so "after" appears only after Resume
            Assert.DoesNotContain("after", output);
            debugger.ProcessCommand(BarCommand.Resume);
            Ended();
            Assert.EndsWith("after\n", output);
        }

        [Fact]
        public void StopEndsTheSession()
        {
            debugger.AddBreakpoint(6);
            debugger.ProcessCommand(BarCommand.Start);
            Next<IBreakPointInfo>();
            debugger.ProcessCommand(BarCommand.Stop);
            Ended();
            // leaves time for any output that would follow Stop before asserting there is none
            Thread.Sleep(500);
            Assert.DoesNotContain("y=", output);
        }

        [Fact]
        public void StartWithoutDebugRunsTheScriptInPowerShell()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            source = "Set-Content -Path '" + file + "' -Value 'ran'\n";
            debugger.StartWithoutDebug();
            // up to 300 × 100 ms = 30 s, since the script runs in a powershell process the test
            // does not hold
            for (int i = 0; i < 300 && !File.Exists(file); i++) Thread.Sleep(100);
            Assert.True(File.Exists(file));
        }
    }
}
