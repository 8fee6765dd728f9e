/*
 * Runs a PSDebugger in this process with a console raw UI and forwards its events to the remote
 * server it registers with, passing itself on every call. The server drives the session back
 * through the public methods, which hand straight on to the debugger. The script's file name and
 * text also come from the server whenever the debugger asks for its source. Output is echoed on
 * this console and sent on as text, split into normal and error lines. The remoting lease lasts a
 * day and is renewed by calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting.Lifetime;
using Debugger.Common;
using PowerShell.Debugger;
using PowerShellDebugger;
using PowerShellDebuggerConsole;

namespace PSRemoteDebug
{
    /// <summary>
    /// The console client's end of remote debugging: runs a PSDebugger in this process, with this console as the
    /// session's host I/O, relays every event of it to the server, and takes the server's commands.
    /// </summary>
    public class RemoteDebuggerClient : MarshalByRefObject, IRemotingClient, ISponsor
    {
        private readonly string clientID;
        private readonly IRemotingServer server;
        private readonly PSDebugger debugger = new PSDebugger(null);
        /// <summary>
        /// This flag is set once the first DebugEnded has gone to the server and is never cleared,
        /// so later DebugEnded events from this debugger are not forwarded.
        /// </summary>
        private bool isDebugEnded;
        private bool showConsole;

        public RemoteDebuggerClient(string clientID, string serverID)
        {
            this.clientID = clientID;
            // Registering comes first because every handler below calls through server; the
            // constructor ends with RMClientStarted, after all of them are attached.
            this.server = RemoteDebuggerCreator.RegisterClient(this, clientID, serverID);
            debugger.ConsoleRawUserInterface = new ConsolePSDPSHostRawUserInterface();
            debugger.GetSource += delegate(IDebugger sender, out string source)
            {
                // SourceFile is set from the server before the text is returned, so the debugger
                // has both when it reads the source.
                debugger.SourceFile = server.RMGetFileName(this);
                source = server.RMGetSource(this);
            };
            debugger.SetBreakpointOnStartup += (sender, e) => server.RMSetBreakpointOnStartup(this, e);
            debugger.DebugStarting += (sender, e) => server.RMDebugStarting(this, e);
            debugger.DebugStarted += (sender, e) => server.RMDebugStarted(this, e);
            debugger.DebugEnded += delegate(object sender, DebuggerStateChangedEventArgs e)
            {
                if (!isDebugEnded)
                {
                    server.RMDebugEnded(this, e);
                    isDebugEnded = true;
                }
            };
            debugger.BreakpointHit += (sender, breakpointInfo) => server.RMBreakpointHit(this, breakpointInfo);
            debugger.ErrorRaised += (sender, errorInfo) => server.RMErrorRaised(this, errorInfo);
            debugger.ResumeFromBreakpoint += (sender, breakpointInfo) => server.RMResumeFromBreakpoint(this, breakpointInfo);
            debugger.WriteToOutPut += (sender, data) => Relay(data);
            debugger.WriteErrorLineToOutPut += (sender, data) => Relay(data);
            debugger.BreakpointAdded += (sender, location) => server.RMBreakpointAdded(this, location);
            debugger.BreakpointRemoved += (sender, location) => server.RMBreakpointRemoved(this, location);
            debugger.SetCurrentStatementSpanIndicator += (sender, line) => server.RMSetCurrentStatementSpanIndicator(this, line);
            debugger.SetBreakPoint += (sender, line) => server.RMSetBreakPoint(this, line);
            debugger.BreakPointPositionChanged += (sender, oldLine, newLine) => server.RMBreakPointPositionChanged(this, oldLine, newLine);
            debugger.SetMouseCursor += (sender, cursor) => server.RMSetMouseCursor(this, cursor);
            server.RMClientStarted(this);
        }

        public bool IsDebugEnded
        {
            get { return isDebugEnded; }
        }

        /// <summary>
        /// Shows the output in this console and sends it to the server as text: errors (red) as error lines.
        /// </summary>
        private void Relay(IEnumerable data)
        {
            List<object> texts = new List<object>();
            List<object> errors = new List<object>();
            // Each Relay call sends at most one batch of text lines and one batch of error lines;
            // an empty batch is not sent.
            Collect(data, texts, errors, false);
            if (texts.Count > 0)
            {
                server.RMWriteToOutPut(this, texts);
            }
            if (errors.Count > 0)
            {
                server.RMWriteErrorLineToOutPut(this, errors);
            }
        }

        /// <summary>
        /// Walks data depth first. A ColorData is unwrapped, and its Data counts as error only if
        /// its foreground is red. Other enumerables, strings excepted, are flattened with the flag
        /// they inherit. Anything else is printed and added to one list: strings as they are, other
        /// objects through ToString plus a newline. Example: a list holding "ok" and a red
        /// ColorData of 5 prints "ok" in gray and 5 with a newline in red, giving texts ["ok"] and
        /// errors ["5" + newline].
        /// </summary>
        private static void Collect(IEnumerable data, List<object> texts, List<object> errors, bool error)
        {
            foreach (object item in data)
            {
                ColorData color = item as ColorData;
                if (color != null)
                {
                    Collect(new object[] { color.Data }, texts, errors, color.ForeColor == ConsoleColor.Red);
                }
                else if (item is IEnumerable && !(item is string))
                {
                    Collect((IEnumerable)item, texts, errors, error);
                }
                else
                {
                    string text = item is string ? (string)item : item + Environment.NewLine;
                    Console.ForegroundColor = error ? ConsoleColor.Red : ConsoleColor.Gray;
                    Console.Write(text);
                    // Resets after each piece so that its color does not carry over to later
                    // console writes.
                    Console.ResetColor();
                    (error ? errors : texts).Add(text);
                }
            }
        }

        public string ClientID
        {
            get { return clientID; }
        }

        public IDebugger Debugger
        {
            get { return debugger; }
        }

        public IRemotingServer RemotingServer
        {
            get { return server; }
        }

        public string SourceFile
        {
            get { return debugger.SourceFile; }
            set { debugger.SourceFile = value; }
        }

        public string Arguments
        {
            get { return debugger.Arguments; }
            set { debugger.Arguments = value; }
        }

        public bool ShowConsole
        {
            get { return showConsole; }
            set { showConsole = value; }
        }

        /// <summary>
        /// The body is empty, but a remote call here still reaches the object and, under its lease,
        /// renews it to at least RenewOnCallTime.
        /// </summary>
        public void Ping()
        {
        }

        public IBreakPointInfo CurrentBreakPoint(string BreakPointID)
        {
            throw new NotImplementedException();
        }

        public void ProcessCommand(BarCommand command)
        {
            debugger.ProcessCommand(command);
        }

        public bool IsRunning()
        {
            return debugger.IsRunning();
        }

        public void ToggleBreakpoint(int line)
        {
            debugger.ToggleBreakpoint(line);
        }

        public void AddBreakpoint(int line)
        {
            debugger.AddBreakpoint(line);
        }

        public void RemoveBreakpoint(int line)
        {
            debugger.RemoveBreakpoint(line);
        }

        public List<IBreakpointLocation> GetBreakpoints()
        {
            return debugger.GetBreakpoints();
        }

        /// <summary>
        /// The lease starts at one day, each remote call lifts its remaining time to at least 12
        /// hours, and a sponsor gets 12 hours to answer before the lease ends.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            ILease lease = (ILease)base.InitializeLifetimeService();
            lease.InitialLeaseTime = TimeSpan.FromDays(1);
            lease.RenewOnCallTime = TimeSpan.FromHours(12);
            lease.SponsorshipTimeout = TimeSpan.FromHours(12);
            return lease;
        }

        /// <summary>
        /// As a sponsor, this grants every lease that asks another full day, whatever lease is
        /// passed in.
        /// </summary>
        public TimeSpan Renewal(ILease lease)
        {
            return TimeSpan.FromDays(1);
        }
    }
}
