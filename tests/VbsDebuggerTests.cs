/*
 * Drives CScriptDebugger over small VBScript files the way an IDE would, and adds unit checks of
 * BreakPointsManager and Tracer. Each instance owns one debugger whose hit and error events push
 * BreakPointInfo values into a blocking queue. OnDebugFinished completes that queue, so NextStop
 * takes the next stop and Finished proves the script ended with no further stop. Tests answer each
 * stop with Resume, a step or Abort, then compare the collected output. Some tests open a second
 * instance in a using block to run another session with its own queue and output, and Dispose
 * stops any debugger that a failed test left paused.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Debugger.Interfaces;
using Debugger.Interfaces.BreakPoints;
using Debugger.ScriptingEx;
using Debugger.ScriptingEx.BreakPoints;
using BreakPointsManager = Debugger.ScriptingEx.BreakPoints.BreakPointsManager;
using Debugger.ScriptingEx.Helpers.BreakPoints;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class VbsDebuggerTests : IDisposable
    {
        /// <summary>
        /// A minimal host with a fixed application name and no owner window.
        /// </summary>
        class Host : IDebuggerHost
        {
            public string ApplicationName { get { return "Tests"; } }
            public IntPtr MainWindow { get { return IntPtr.Zero; } }
        }

        /// <summary>
        /// The numbers beside each line are zero-based, matching what SetBreakPoint,
        /// CodeContext.Line and ScriptErrorInfo.LineNumber use in the tests below.
        /// </summary>
        const string Script =
            "Option Explicit\n" +              // 0
            "Dim a\n" +                        // 1
            "a = 1\n" +                        // 2
            "Sub Show(x)\n" +                  // 3
            "  Dim y\n" +                      // 4
            "  y = x & \"!\"\n" +              // 5
            "  WScript.Echo \"show\", y\n" +   // 6
            "End Sub\n" +                      // 7
            "' call it\n" +                    // 8
            "Show a + 2\n" +                   // 9
            "WScript.Echo \"a is\", a\n" +     // 10
            "a = a + 1\n";                     // 11

        // The IDE's side: every stop and every output line in order, the stops to answer.
        readonly BlockingCollection<BreakPointInfo> stops = new BlockingCollection<BreakPointInfo>();
        readonly List<string> output = new List<string>();
        readonly CScriptDebugger debugger = new CScriptDebugger(new Host());

        /// <summary>
        /// Prepends the test folder to PATH once per process, so StartDebugger finds the script
        /// host there before any other on the PATH.
        /// </summary>
        static VbsDebuggerTests()
        {
            // the stand-in cscript.exe lands beside the tests
            Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public VbsDebuggerTests()
        {
            // Null outputs are dropped and the rest are appended under a lock, one entry per
            // echoed line, for example show 3!.
            debugger.OnStdOutput += (s, e) => { if (e.Output != null) lock (output) output.Add(e.Output); };
            debugger.OnBreakPointHit += (s, e) => stops.Add(e.BreakPoint);
            // Script errors go into the same queue as breakpoints, so a test takes them with
            // NextStop and reads ScriptErroInfo.
            debugger.OnScriptError += (s, e) => stops.Add(e.BreakPoint);
            // Completing the queue makes later TryTake calls return false at once instead of
            // waiting, which is how Finished tells an ended script from a slow one.
            debugger.OnDebugFinished += (s, e) => stops.CompleteAdding();
        }

        // a test that fails at a stop leaves no script host waiting
        public void Dispose()
        {
            debugger.StopDebugger();
        }

        static string WriteScript(string code)
        {
            // Each script gets a fresh temp file named by a new GUID, so no two sessions share a
            // path.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".vbs");
            File.WriteAllText(file, code);
            return file;
        }

        BreakPointInfo NextStop()
        {
            BreakPointInfo stop;
            // Waits up to 20 seconds. Once the script has finished, TryTake returns false at once
            // and the test fails with no stop.
            Assert.True(stops.TryTake(out stop, 20000), "no stop");
            Assert.NotNull(stop);
            return stop;
        }

        void Finished()
        {
            BreakPointInfo stop;
            // Passes only when nothing was left queued and adding has been completed; a leftover
            // stop makes TryTake succeed and fails the check.
            Assert.True(stops.TryTake(out stop, 20000) == false && stops.IsCompleted, "the script did not finish");
        }

        static string Frames(BreakPointInfo stop)
        {
            // Lists the innermost frame first, for example Show < Global code while inside the
            // sub.
            return string.Join(" < ", stop.Stack.Select(f => f.FunctionName));
        }

        static string Variables(BreakPointInfo stop)
        {
            // Shows the current frame's variables as name=value pairs; a variable not yet assigned
            // prints with nothing after the equals sign, as in a=.
            return string.Join(", ", stop.CurrentStackFrame.Variables.Select(v => v.Name + "=" + v.Value));
        }

        [Fact]
        public void DebugsAFileAsAnIdeDrivesIt()
        {
            // With DebuggerActive set, the first stop comes in global code before a = 1 has run,
            // which is why a shows as empty there.
            debugger.DebuggerActive = true;
            debugger.BreakPointsManager.SetBreakPoint(6);
            debugger.StartDebugger(WriteScript(Script), null, true);

            BreakPointInfo first = NextStop();
            Assert.Equal("Global code", Frames(first));
            Assert.Equal("a=", Variables(first));
            first.Resume();

            BreakPointInfo hit = NextStop();
            Assert.Equal("Show < Global code", Frames(hit));
            Assert.Equal(6u, hit.CurrentStackFrame.CodeContext.Line);
            Assert.Equal("x=3, y=3!", Variables(hit));
            Assert.Equal("3!?", hit.Eval("y & \"?\""));
            // Execute reports whether the statement ran; assigning an undeclared name fails under
            // Option Explicit and returns false.
            Assert.True(hit.Execute("y = \"changed\""));
            Assert.False(hit.Execute("y = undefinedName"));
            // StepOut finishes Show, so the next stop is back in global code, and the echo has
            // printed show changed because the assignment above took effect.
            hit.StepOut();

            BreakPointInfo back = NextStop();
            Assert.Equal("Global code", Frames(back));
            back.StepOver();
            // The stop reached by StepOver is resumed, and the script runs to its end, printing a
            // is 1 with no further breakpoint.
            NextStop().Resume();
            Finished();
            Assert.Equal(new[] { "show changed", "a is 1" }, output);
        }

        [Fact]
        public void StepIntoEntersTheSubAndStepOverPassesIt()
        {
            debugger.DebuggerActive = true;
            debugger.BreakPointsManager.SetBreakPoint(9);
            debugger.StartDebugger(WriteScript(Script), null, true);
            // The first stop is the start of the script; the second is the breakpoint on the Show
            // call.
            NextStop().Resume();
            NextStop().StepInto();
            Assert.Equal("Show < Global code", Frames(NextStop()));
            // Resumes the stop taken above through the debugger's own BreakInfo rather than the
            // returned object.
            debugger.BreakInfo.Resume();
            Finished();

            // A second instance brings a fresh debugger, queue and output for the StepOver run;
            // disposing it at the end of the using block stops its debugger.
            using (VbsDebuggerTests second = new VbsDebuggerTests())
            {
            second.debugger.DebuggerActive = true;
            second.debugger.BreakPointsManager.SetBreakPoint(9);
            second.debugger.StartDebugger(WriteScript(Script), null, true);
            second.NextStop().Resume();
            second.NextStop().StepOver();
            BreakPointInfo after = second.NextStop();
            Assert.Equal("Global code", Frames(after));
            Assert.Equal(new[] { "show 3!" }, second.output);
            after.Resume();
            second.Finished();
            }
        }

        [Fact]
        public void BreakpointsChangedWhileStoppedAreHonoured()
        {
            debugger.DebuggerActive = true;
            debugger.BreakPointsManager.SetBreakPoint(10);
            debugger.StartDebugger(WriteScript(Script), null, true);
            BreakPointInfo first = NextStop();
            // on a comment line: it moves to the statement below
            debugger.BreakPointsManager.SetBreakPoint(8);
            debugger.BreakPointsManager.TogleBreakPointState(10);
            debugger.BreakPointsManager.SetBreakPoint(11);
            debugger.BreakPointsManager.RemoveBreakPoint(11);
            first.Resume();

            BreakPointInfo atCall = NextStop();
            Assert.Equal(9u, atCall.CurrentStackFrame.CodeContext.Line);
            Assert.Empty(output);
            atCall.Resume();
            Finished();
            Assert.Equal(new[] { "show 3!", "a is 1" }, output);
        }

        [Fact]
        public void ARuntimeErrorReachesOnScriptErrorAndAbortEndsTheScript()
        {
            // DebuggerActive is not set here, and the first queued item is the runtime error
            // raised by the undeclared name.
            debugger.StartDebugger(WriteScript("Option Explicit\nDim a\na = 1\n  a = a & missing\nWScript.Echo \"after\"\n"), null, true);
            BreakPointInfo error = NextStop();
            ScriptErrorInfo info = error.ScriptErroInfo;
            // LineNumber is zero-based, and CharPos 2 skips the two leading spaces, which LineText
            // keeps.
            Assert.Equal(3u, info.LineNumber);
            Assert.Equal(2, info.CharPos);
            Assert.Equal("Variable is undefined: 'missing'", info.ExceptionInfo.bstrDescription);
            Assert.Equal("  a = a & missing", info.LineText);
            bool aborted = false;
            // The handler is attached after the error stop arrives but before Abort raises the
            // event.
            debugger.OnDebugAborted += (s, e) => aborted = true;
            // Aborting ends the script at the error, so after is never echoed.
            error.Abort();
            Finished();
            Assert.True(aborted);
            Assert.Empty(output);
        }

        [Fact]
        public void ASessionWhoseScriptHostCannotStartIsAbortedAndNoLongerRunning()
        {
            // Saves PATH and the current folder so the finally block can restore them for the
            // tests that run later.
            string path = Environment.GetEnvironmentVariable("PATH"), folder = Environment.CurrentDirectory;
            System.Threading.ManualResetEvent aborted = new System.Threading.ManualResetEvent(false);
            debugger.OnDebugAborted += (s, e) => aborted.Set();
            debugger.Fire_OnDebugStarting();
            // no cscript.exe on the PATH nor in the current folder
            Environment.SetEnvironmentVariable("PATH", Path.GetTempPath());
            Environment.CurrentDirectory = Path.GetTempPath();
            try
            {
                debugger.StartDebugger(WriteScript("WScript.Echo 1\n"), null, true);
                // With no host to launch, the session is aborted; this waits up to 20 seconds for
                // that event.
                Assert.True(aborted.WaitOne(20000));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.CurrentDirectory = folder;
            }
            // IsRunning is polled for up to 5 seconds because it can clear after the abort event
            // fires; no stop info should remain afterwards.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => !debugger.IsRunning, 5000));
            Assert.Null(debugger.BreakInfo);
        }

        [Fact]
        public void RunsAFileWithArgumentsAndCodeWithoutStopping()
        {
            // A breakpoint is set but DebuggerActive is not, and Finished asserts that the script
            // ended without any stop.
            debugger.BreakPointsManager.SetBreakPoint(0);
            // The quotes group two words into a single argument, so Count is 2 and Arguments(1) is
            // two words.
            debugger.StartDebugger(WriteScript("WScript.Echo WScript.Arguments.Count, WScript.Arguments(1)\n"), "one \"two words\"", true);
            Finished();
            Assert.Equal(new[] { "2 two words" }, output);

            using (VbsDebuggerTests code = new VbsDebuggerTests())
            {
            // This two-argument overload takes script text rather than a file path; the + joins
            // the two strings into from code.
            code.debugger.StartDebugger("Dim s\ns = \"from \" + \"code\"\nWScript.Echo s\n", string.Empty);
            code.Finished();
            Assert.Equal(new[] { "from code" }, code.output);
            }
        }

        [Fact]
        public void BreakPointsManagerTogglesAndClears()
        {
            BreakPointsManager manager = new BreakPointsManager();
            // SetBreakPoint adds one entry; TogleBreakPoint then removes a line that has a
            // breakpoint and adds one where none exists.
            manager.SetBreakPoint(2);
            Assert.Equal(1, manager.BreakPoints.Count);
            manager.TogleBreakPoint(2);
            Assert.Empty(manager.BreakPoints);
            manager.TogleBreakPoint(4);
            Assert.False(manager.TogleBreakPointState(4).Enabled);
            Assert.True(manager.TogleBreakPointState(4).Enabled);
            Assert.True(manager.TogleBreakPointState(7).Enabled);
            manager.RemoveBreakPoint(4);
            // Removing a line that no longer has a breakpoint throws ArgumentException.
            Assert.Throws<ArgumentException>(() => { manager.RemoveBreakPoint(4); });
            manager.SetBreakPoint(8, false);
            // Clear also drops the entry that was added with false.
            manager.Clear();
            Assert.Empty(manager.BreakPoints);
        }

        [Fact]
        public void TracerRaisesTraceAndErrorTrace()
        {
            Tracer tracer = new Tracer();
            List<string> seen = new List<string>();
            tracer.OnTrace += (s, e) => seen.Add("trace " + e.Text);
            tracer.OnErrorTrace += (s, e) => seen.Add("error " + e.Text);
            tracer.WriteLine("a");
            tracer.WriteErrorLine("b");
            // WriteLine and WriteErrorLine append Environment.NewLine to the text and raise
            // OnTrace and OnErrorTrace respectively, in call order.
            Assert.Equal(new[] { "trace a" + Environment.NewLine, "error b" + Environment.NewLine }, seen);
        }
    }
}
