// Example: a console IDE for the PowerShell debugger.
// mono bin/PsDebug.exe [--remote] script.ps1 [breakpoint line ...] [-- script arguments]
// --remote: through RemoteDebuggerServer, which runs the script in the console client PowerShellDebuggerConsoleClient.exe.
// At a break or an error: into, over, out, go, stop, eval <expr>, exec <statement>, bp <line> (lines count from 1).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Debugger.Common;
using PowerShell.Debugger;
using PowerShellDebugger;
using PSRemoteDebug;

namespace PsDebug
{
    static class Program
    {
        static int Main(string[] args)
        {
            // The flag counts only as the first argument; dropping it leaves the script path at
            // args[0] in both modes.
            bool remote = args.Length > 0 && args[0] == "--remote";
            if (remote) args = args.Skip(1).ToArray();
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: PsDebug [--remote] script.ps1 [breakpoint line ...] [-- script arguments]");
                return 1;
            }
            int dashes = Array.IndexOf(args, "--");
            // Breakpoint lines lie between the script and "--": for a.ps1 3 7 -- x y, dashes is 3,
            // so Skip(1).Take(2) yields 3 and 7.
            string[] lines = args.Skip(1).Take((dashes < 0 ? args.Length : dashes) - 1).ToArray();

            IDebugger debugger = remote ? (IDebugger)RemoteDebuggerServer.NewRemoteDebuggerServer(null) : new PSDebugger(null);
            // each stop: how to evaluate and execute there
            BlockingCollection<Tuple<Func<string, object>, Func<string, bool>>> stops = new BlockingCollection<Tuple<Func<string, object>, Func<string, bool>>>();
            debugger.SourceFile = Path.GetFullPath(args[0]);
            // Each script argument becomes a single-quoted PowerShell literal with inner quotes
            // doubled, so it's turns into 'it''s'; null means no arguments were given.
            debugger.Arguments = dashes < 0 ? null : string.Join(" ", args.Skip(dashes + 1).Select(a => "'" + a.Replace("'", "''") + "'"));
            debugger.GetSource += (IDebugger sender, out string source) => source = File.ReadAllText(args[0]);
            // the remote debugger takes breakpoints once its client has started
            EventHandler setBreakpoints = (s, e) => { foreach (string line in lines) debugger.AddBreakpoint(int.Parse(line) - 1); };
            // Command-line lines count from 1 and the debugger's from 0, so 5 becomes
            // AddBreakpoint(4); in process they are set before Start.
            if (remote) debugger.SetBreakpointOnStartup += setBreakpoints;
            else setBreakpoints(null, EventArgs.Empty);
            // Once the stop queue is completed the session is over and late output is dropped.
            debugger.WriteToOutPut += (s, data) => { if (!stops.IsAddingCompleted) Print(data); };
            debugger.WriteErrorLineToOutPut += (s, data) => { if (!stops.IsAddingCompleted) Print(data); };
            // Runs on a debugger thread: it prints the stop and queues it for the main thread,
            // which prompts for the next command.
            debugger.BreakpointHit += (s, info) =>
            {
                // LineNumber is 0-based, shown 1-based like the commands take it.
                Console.WriteLine("break at line " + (info.Location.LineNumber + 1) + " (" + info.BreakpointReason + ")");
                Console.WriteLine("  stack: " + string.Join(" < ", info.CallStack));
                // the script's own variables: the local ones that are not also global
                List<string> globals = info.GlobalMembers.Select(m => m.MemberName).ToList();
                foreach (IMember member in info.LocalMembers.Where(m => !globals.Contains(m.MemberName)))
                    Console.WriteLine("  $" + member.MemberName + " = " + member.ValueToString());
                // Queuing Eval and Execute as delegates lets Prompt serve breakpoints and errors
                // alike.
                stops.Add(Tuple.Create<Func<string, object>, Func<string, bool>>(info.Eval, info.Execute));
            };
            debugger.ErrorRaised += (s, error) =>
            {
                Console.WriteLine("error at line " + error.ErrorData.ScriptLineNumber + ", char " + error.ErrorData.OffsetInLine + ": " + error.ErrorData.ExceptionMessage + " (" + error.ErrorData.Command + ")");
                // Adding to a completed BlockingCollection throws, so an error reported after the
                // session has ended is printed but not prompted.
                if (!stops.IsAddingCompleted) stops.Add(Tuple.Create<Func<string, object>, Func<string, bool>>(error.Eval, error.Execute));
            };
            // in process, PSDebugger's debug thread raises DebugEnded last with new arguments, once it has let go of the engine
            debugger.DebugEnded += (s, e) => { if (remote || e != DebuggerStateChangedEventArgs.Empty) stops.CompleteAdding(); };

            debugger.ProcessCommand(remote ? BarCommand.Continue : BarCommand.Start);
            // Blocks until a stop is queued and ends when DebugEnded completes the queue and it is
            // empty; Prompt returns only after a command that moves the script.
            foreach (Tuple<Func<string, object>, Func<string, bool>> stop in stops.GetConsumingEnumerable())
                Prompt(debugger, stop.Item1, stop.Item2);
            Console.WriteLine("debugging ended");
            return 0;
        }

        /// <summary>
        /// Flattens nested output: strings are written as they are, ColorData is unwrapped to its
        /// Data, other enumerables recurse, and anything else ends with a newline.
        /// </summary>
        static void Print(IEnumerable data)
        {
            foreach (object item in data)
            {
                if (item is string) Console.Write(item);
                else if (item is ColorData) Print(new[] { ((ColorData)item).Data });
                else if (item is IEnumerable && !(item is string)) Print((IEnumerable)item);
                else Console.WriteLine(item);
            }
        }

        /// <summary>
        /// Reads commands at one stop: eval, exec and bp keep prompting, while the stepping, go and
        /// stop commands hand control back and return.
        /// </summary>
        static void Prompt(IDebugger debugger, Func<string, object> eval, Func<string, bool> exec)
        {
            while (true)
            {
                Console.Write("> ");
                string command = Console.ReadLine();
                // End of input reads as stop; splitting in two parts keeps the expression whole:
                // eval $a + 1 gives eval and $a + 1.
                string[] words = (command ?? "stop").Trim().Split(new[] { ' ' }, 2);
                string text = words.Length > 1 ? words[1] : "";
                switch (words[0])
                {
                    case "into": debugger.ProcessCommand(BarCommand.StepInto); return;
                    case "over": debugger.ProcessCommand(BarCommand.StepOver); return;
                    case "out": debugger.ProcessCommand(BarCommand.StepOut); return;
                    case "go": debugger.ProcessCommand(BarCommand.Resume); return;
                    case "stop": debugger.ProcessCommand(BarCommand.Stop); return;
                    case "eval": Print(new[] { eval(text) ?? "" }); Console.WriteLine(); break;
                    case "exec": Console.WriteLine(exec(text) ? "done" : "failed"); break;
                    case "bp":
                        int line;
                        // A bp without a number shows the help text.
                        if (!int.TryParse(text, out line)) goto default;
                        line--;
                        debugger.ToggleBreakpoint(line);
                        // Reads the toggle's outcome back: no breakpoint on the line means
                        // removed, one not Enabled lies where no statement is.
                        IBreakpointLocation set = debugger.GetBreakpoints().FirstOrDefault(b => b.LineNumber == line);
                        Console.WriteLine(set == null ? "breakpoint removed" : set.Enabled ? "breakpoint set" : "breakpoint set, disabled (no statement there)");
                        break;
                    default: Console.WriteLine("into, over, out, go, stop, eval <expr>, exec <statement>, bp <line>"); break;
                }
            }
        }
    }
}
