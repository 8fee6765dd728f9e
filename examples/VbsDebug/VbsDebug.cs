// Example: a console IDE for the VBScript debugger.
// mono bin/VbsDebug.exe script.vbs [breakpoint line ...] [-- script arguments]
// Each break and error shows its line (counting from 1). At a break: into, over, out, go, abort, eval <expr>, exec <statement>, bp <line> (lines count from 1).
using System;
using System.Collections.Concurrent;
using System.Linq;
using Debugger.Interfaces;
using Debugger.ScriptingEx;
using Debugger.ScriptingEx.Helpers.BreakPoints;
using Debugger.ScriptingEx.Helpers.CodeContext;
using Debugger.ScriptingEx.Helpers.Variables;

namespace VbsDebug
{
    /// <summary>
    /// IDebuggerHost for a console program: it has no main window, so the handle is zero.
    /// </summary>
    class Host : IDebuggerHost
    {
        public string ApplicationName { get { return "VbsDebug"; } }
        public IntPtr MainWindow { get { return IntPtr.Zero; } }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: VbsDebug script.vbs [breakpoint line ...] [-- script arguments]");
                return 1;
            }
            int dashes = Array.IndexOf(args, "--");
            string[] lines = args.Skip(1).Take((dashes < 0 ? args.Length : dashes) - 1).ToArray();
            // Each argument is wrapped in double quotes, with inner quotes escaped by a backslash,
            // so y"z becomes "y\"z".
            string arguments = dashes < 0 ? null : string.Join(" ", args.Skip(dashes + 1).Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));

            // Stops are queued from the debugger's events and handled one at a time on this
            // thread; CompleteAdding on finish or abort ends the loop below.
            BlockingCollection<BreakPointInfo> stops = new BlockingCollection<BreakPointInfo>();
            CScriptDebugger debugger = new CScriptDebugger(new Host());
            debugger.DebuggerActive = true;
            foreach (string line in lines)
                debugger.BreakPointsManager.SetBreakPoint(int.Parse(line) - 1);
            debugger.OnStdOutput += (s, e) => { if (e.Output != null) Console.WriteLine(e.Output); };
            debugger.OnBreakPointHit += (s, e) => { Print("break", e.BreakPoint); stops.Add(e.BreakPoint); };
            debugger.OnScriptError += (s, e) =>
            {
                Console.WriteLine("error at line " + (e.BreakPoint.CurrentStackFrame.CodeContext.Line + 1) + ": " + e.BreakPoint.ScriptErroInfo + ": " + e.BreakPoint.ScriptErroInfo.LineText.Trim());
                stops.Add(e.BreakPoint);
            };
            debugger.OnDebugFinished += (s, e) => stops.CompleteAdding();
            // so does an abort, also one of a script host that does not start
            debugger.OnDebugAborted += (s, e) => stops.CompleteAdding();

            debugger.StartDebugger(args[0], arguments, true);
            // Blocks until the next break or error, and returns once adding is complete and the
            // queue is empty.
            foreach (BreakPointInfo stop in stops.GetConsumingEnumerable())
                Prompt(debugger, stop);
            Console.WriteLine("finished");
            return 0;
        }

        static void Print(string what, BreakPointInfo info)
        {
            Console.WriteLine(what + " at line " + (info.CurrentStackFrame.CodeContext.Line + 1) + " in " + string.Join(" < ", info.Stack.Select(f => f.FunctionName)));
            foreach (Variable variable in info.CurrentStackFrame.Variables)
                Console.WriteLine("  " + variable.Name + " (" + variable.Type + ") = " + variable.Value);
        }

        static void Prompt(CScriptDebugger debugger, BreakPointInfo info)
        {
            while (true)
            {
                Console.Write("> ");
                string command = Console.ReadLine();
                // End of input counts as abort, so a closed stdin ends the session instead of
                // looping.
                if (command == null) command = "abort";
                // The split gives at most two parts, so "eval a + b" keeps "a + b" whole as the
                // expression.
                string[] words = command.Trim().Split(new[] { ' ' }, 2);
                switch (words[0])
                {
                    // Step, resume and abort commands leave this stop; eval, exec, bp and unknown
                    // words prompt again at the same stop.
                    case "into": info.StepInto(); return;
                    case "over": info.StepOver(); return;
                    case "out": info.StepOut(); return;
                    case "go": info.Resume(); return;
                    case "abort": info.Abort(); return;
                    case "eval": Console.WriteLine(info.Eval(words.Length > 1 ? words[1] : "")); break;
                    case "exec": Console.WriteLine(info.Execute(words.Length > 1 ? words[1] : "") ? "done" : "failed"); break;
                    case "bp":
                        int line;
                        // A missing or non-numeric line falls through to the help text.
                        if (words.Length < 2 || !int.TryParse(words[1], out line)) goto default;
                        line--;
                        // "Set" is reported only when the toggle returns non-null and a breakpoint
                        // is then listed at that line; any other outcome is reported as removed.
                        bool set = debugger.BreakPointsManager.TogleBreakPoint(line) != null && debugger.BreakPointsManager.BreakPoints.Cast<object>().Any(b => ((Debugger.Interfaces.BreakPoints.IBreakPoint)b).LineNumber == line);
                        Console.WriteLine(set ? "breakpoint set" : "breakpoint removed");
                        break;
                    default: Console.WriteLine("into, over, out, go, abort, eval <expr>, exec <statement>, bp <line>"); break;
                }
            }
        }
    }
}
