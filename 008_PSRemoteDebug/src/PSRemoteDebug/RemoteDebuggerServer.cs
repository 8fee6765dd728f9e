/*
 * Hosts a debugger endpoint inside a UI process and drives a separate console client process over
 * .NET Remoting. Calls from the UI side (commands, breakpoints, source file, arguments) go through
 * the nested ClientInstance, which forwards them to the current remote client proxy and drops that
 * proxy on any RemotingException. The client calls back through the RM methods, which find the
 * owning server in the static client-ID map and raise the matching event, marshaled onto the
 * invoker's thread when one is required. The first run-control command launches the client on a
 * background thread, waits for it to report in, pushes the current settings, then polls it every
 * 500 ms so a lost client is noticed and DebugEnded is raised.
 */
using System;
using System.ComponentModel;
using Debugger.Common;
using System.Collections.Generic;
using System.Collections.Concurrent;

using System.IO;
using System.Security; 
using System.Security.Permissions;

using System.Threading;
using System.Runtime.Remoting;
using PowerShellDebuggerConsole;
using System.Runtime.Remoting.Lifetime;
using System.Windows.Forms;
using System.Diagnostics;

namespace PSRemoteDebug
{
    /// <summary>
    /// Serves both sides of the remoting link: the UI side uses it as an IDebugger, while the
    /// client process calls back into it as an IRemotingServer; it can also answer lease renewals
    /// through Renewal.
    /// </summary>
    [Serializable]
    public class RemoteDebuggerServer : MarshalByRefObject, IRemotingServer, Debugger.Common.IDebugger, IDisposable, ISponsor
    {
        /// <summary>
        /// Optional synchronizer used to run event handlers on its own thread; when null, handlers
        /// run on whichever thread raised them, which for callbacks is a remoting thread.
        /// </summary>
        ISynchronizeInvoke invoker;
        /// <summary>
        /// Identifier of this server, passed to each launched client as its second command-line
        /// argument.
        /// </summary>
        string serverID;
        /// <summary>
        /// Process-wide map from client ID to the server that launched that client. Every RM
        /// callback looks up sender.ClientID here, so a callback reaching any instance is routed to
        /// the owning one. Entries are added before launch and removed when that server's client
        /// field is cleared.
        /// </summary>
        static ConcurrentDictionary<string, RemoteDebuggerServer> servers = new ConcurrentDictionary<string, RemoteDebuggerServer>();
        /// <summary>
        /// Local forwarder created in the constructor and never replaced; all IDebugger calls go
        /// through it.
        /// </summary>
        ClientInstance clientInstance;
        /// <summary>
        /// Optional path of the client executable; when null or empty the launcher uses the default
        /// executable in the app domain base directory.
        /// </summary>
        string consoleFileName;
        /// <summary>
        /// Process of the current client, either newly started or an existing one that was attached
        /// to.
        /// </summary>
        Process clientProcess;
        /// <summary>
        /// Set to true by RMClientStarted when the client reports in; the launcher thread polls it.
        /// </summary>
        bool clientStarted;

        /// <summary>
        /// Parameterless base constructor; leaves every field at its default.
        /// </summary>
        protected RemoteDebuggerServer()
        {
        }
        /// <summary>
        /// Registers serverID with RemoteDebuggerCreator before the ClientInstance is built, so the
        /// ID is known before any client can be launched.
        /// </summary>
        protected RemoteDebuggerServer(string serverID, ISynchronizeInvoke invoker)
            : this()
        {
            this.invoker = invoker;
            this.serverID = serverID;
            RemoteDebuggerCreator.RegisterServer(serverID);
            clientInstance = new ClientInstance(this);
        }
        /// <summary>
        /// Same as the two-argument constructor, then records a custom client executable path.
        /// </summary>
        protected RemoteDebuggerServer(string serverID, ISynchronizeInvoke invoker, string consoleFileName)
            : this(serverID, invoker)
        {
            this.consoleFileName = consoleFileName; 
        }

        /// <summary>
        /// Creates a server with a fresh ID: the 36-character GUID text with each of its four
        /// hyphens replaced by '0', so the ID keeps 36 characters and has no separators, e.g.
        /// 1a2b3c4d-5e6f-... becomes 1a2b3c4d05e6f0...
        /// </summary>
        public static RemoteDebuggerServer NewRemoteDebuggerServer(ISynchronizeInvoke invoker)
        {
            return new RemoteDebuggerServer(Guid.NewGuid().ToString().Replace('-', '0'), invoker);
        }
        /// <summary>
        /// Same as the other factory, but the launcher will start the given executable instead of
        /// the default client.
        /// </summary>
        public static RemoteDebuggerServer NewRemoteDebuggerServer(ISynchronizeInvoke invoker, string ConsoleFileName)
        {
            return new RemoteDebuggerServer(Guid.NewGuid().ToString().Replace('-', '0'), invoker, ConsoleFileName);
        }
        
        /// <summary>
        /// Body of the launcher thread started by StartNewClient. Starts or attaches to the client
        /// process under a new client ID, waits up to 60 seconds for it to call RMClientStarted,
        /// fetches its proxy, pushes the current settings and the first command, then starts a
        /// watcher thread. Any exception raises DebugEnded and is stored in ClientStart for
        /// StartNewClient to rethrow.
        /// </summary>
        void StartClientThread(object obj)
        {
            ClientStart clientStart = obj as ClientStart;
            ThreadStart pingWhileActive = null;
            try
            {
                // Does nothing when a client is already connected.
                if (remoteDebuggerClient == null)
                {
                    // Reset before launching so a true left from an earlier client cannot end the
                    // wait loop early.
                    clientStarted = false;
                    string clientID = Guid.NewGuid().ToString().Replace('-', '0');

                    bool doAttach = false;
                    // When serverID equals this fixed literal, a fixed client ID is used and the
                    // code attaches to an already running client process if one is found, instead
                    // of always starting a new one.
                    if (serverID == "f186c1bb054f404d8a090ee0855de5b715ff")
                    {
                        clientID = "cf1dc4d00d7e2040800af8b030138476fae6";
                        doAttach = true;
                    }

                    ((IDictionary<string, RemoteDebuggerServer>)servers).Add(clientID, this);

                    // By this point the client ID is already mapped to this server, so the
                    // client's first callback, RMClientStarted, can find it; IDictionary.Add
                    // throws if the ID is already present, which lands in the catch at the end of
                    // this method.
                    ProcessStartInfo psi = new ProcessStartInfo();

                    // The default executable is looked up in the app domain base directory, not
                    // the current working directory.
                    if (string.IsNullOrEmpty(consoleFileName))
                    {
                        psi.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PowerShellDebuggerConsoleClient.exe");
                    }
                    else
                    {
                        psi.FileName = consoleFileName;
                    }
                    // UseShellExecute false starts the file directly as an executable;
                    // CreateNoWindow false lets the client have its own console window.
                    psi.UseShellExecute = false;
                    // The command line is the client ID then the server ID, each in double quotes,
                    // e.g. "abc0..." "def0...".
                    psi.Arguments = string.Format("\"{0}\" \"{1}\"", clientID, serverID);
                    psi.CreateNoWindow = false;

                    // Deadline for the wait loop: 60 seconds from now, in local time.
                    DateTime timeOut = DateTime.Now.Add(TimeSpan.FromSeconds(60));

                    if (doAttach)
                    {
                        // Attach path: looks for a running process under the client executable
                        // name, then under its .vshost name, and starts a new one only if neither
                        // is found; with several matches, the first one returned is used.
                        Process[] procs = Process.GetProcessesByName("PowerShellDebuggerConsoleClient");
                        if (procs.Length == 0)
                        {
                            procs = Process.GetProcessesByName("PowerShellDebuggerConsoleClient.vshost");
                            if (procs.Length == 0)
                            {
                                clientProcess = Process.Start(psi);
                            }
                            else
                            {
                                clientProcess = procs[0];
                            }
                        } // if (procs.Length == 0)
                        else
                        {
                            clientProcess = procs[0];
                        }
                    }
                    else
                    {
                        clientProcess = Process.Start(psi);
                    }
                    // Polls every 10 ms until the client reports in, the process exits, or the
                    // deadline passes (CompareTo greater than 0 means the deadline is still
                    // ahead). In all three cases the code goes on to fetch the client.
                    while (!clientStarted && !clientProcess.HasExited && timeOut.CompareTo(DateTime.Now) > 0)
                    {
                        System.Threading.Thread.Sleep(10);
                    }
                    // Looks up the client's proxy by ID through RemoteDebuggerCreator.
                    IRemotingClient tempClient = RemoteDebuggerCreator.GetClient(clientID);                
                    // Setting the field is what lets StartNewClient stop waiting, so it returns
                    // before the settings and first command below are sent.
                    remoteDebuggerClient = tempClient;

                    // Runs after the field is set so ClientInstance forwards the cached
                    // ShowConsole value to the new client.
                    clientInstance.ShowConsole = showConsole;

                    // A failing ping here throws into the catch at the end of this method.
                    tempClient.Ping();

                    // Source file and arguments are pushed before the first command so that
                    // command runs with them.
                    remoteDebuggerClient.SourceFile = SourceFile;
                    remoteDebuggerClient.Arguments = arguments;
                    remoteDebuggerClient.ProcessCommand(clientStart.command);

                    // Watcher loop: each RMStillActive read pings the client and, on
                    // RemotingException, clears the client field, which raises DebugEnded; the
                    // loop exits once the field is null.
                    if (pingWhileActive == null)
                        pingWhileActive = delegate
                        {
                            while (RMStillActive)
                            {
                                Thread.Sleep(500);
                            }
                        };
                    
                    // Background thread, so it does not keep the process alive at shutdown.
                    Thread t = new Thread(pingWhileActive);
                    t.IsBackground = true;
                    t.Start();
                } // if (remoteDebuggerClient == null)
            }
            catch (Exception e)
            {
                // Reports a failed launch as DebugEnded, then hands the exception to
                // StartNewClient through ClientStart.
                OnDebugEnded(this, DebuggerStateChangedEventArgs.Empty);
                clientStart.exception = e;
            }
        }

        /// <summary>
        /// Runs StartClientThread on a background thread and blocks, polling every 10 ms, until the
        /// client field is set or the thread has finished; then rethrows any exception the thread
        /// stored.
        /// </summary>
        void StartNewClient(BarCommand command)
        {
            Thread t = new Thread(new ParameterizedThreadStart(StartClientThread));
            t.IsBackground = true;
            ClientStart clientStart = new ClientStart();
            clientStart.command = command;
            t.Start(clientStart);
            while(remoteDebuggerClient == null)
            {
                if (!t.IsAlive)
                    break;
                Thread.Sleep(10);
            }

            // Rethrows the launcher thread's exception on the caller's thread; ProcessCommand
            // wraps it with a message.
            if (clientStart.exception != null)
                throw clientStart.exception;
        }
        /// <summary>
        /// Lengthens this object's remoting lease: it starts at one day, each call extends it to at
        /// least 12 hours, and sponsors get 12 hours to answer a renewal request.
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
        /// Carries the first command into the launcher thread and any exception back out;
        /// StartNewClient reads exception only after the thread ends or the client field is set.
        /// </summary>
        class ClientStart
        {
            public BarCommand command;
            public Exception exception;
        }

        /// <summary>
        /// Backing field for the current client proxy; null means no client is connected.
        /// </summary>
        private RemoteDebuggerClient _remoteDebuggerClient;
        /// <summary>
        /// Clearing it from a non-null value raises DebugEnded and removes the client's ID from
        /// servers using the object URI: e.g. "RemoteDebuggerClient_#abc.rem" loses its extension
        /// to give "RemoteDebuggerClient_#abc", and the prefix is stripped to give "abc". A URI
        /// without that prefix at position 0 leaves the map untouched. Values that are not
        /// RemoteDebuggerClient instances are stored as null.
        /// </summary>
        private IRemotingClient remoteDebuggerClient
        {
            get
            {
                return _remoteDebuggerClient;
            }
            set
            {
                if (value == null && _remoteDebuggerClient != null)
                {
                    string uri = RemotingServices.GetObjectUri(_remoteDebuggerClient);
                    uri = Path.GetFileNameWithoutExtension(uri);
                    OnDebugEnded(this,DebuggerStateChangedEventArgs.Empty);
                    int index = uri.IndexOf("RemoteDebuggerClient_#", StringComparison.OrdinalIgnoreCase);
                    if ( index == 0 )
                    {
                        uri = uri.Remove(0, "RemoteDebuggerClient_#".Length);
                        ((IDictionary<string, RemoteDebuggerServer>)servers).Remove(uri);
                    }
                }
                _remoteDebuggerClient = value as RemoteDebuggerClient;
            }
        }
        /// <summary>
        /// Cached console-visibility flag, also mirrored into ClientInstance so it is kept until a
        /// client exists.
        /// </summary>
        Boolean showConsole = false;
        public Boolean ShowConsole
        {
            get
            {
                return showConsole;
            }
            set
            {
                showConsole = value;
                clientInstance.ShowConsole = value;
            }
        }


        #region IRemotingServer Members

        /// <summary>
        /// Each RM callback first pings the sender and ignores any failure, then routes by
        /// sender.ClientID to the owning server; an unknown ID means the call has no effect. This
        /// one returns the owning server's cached SourceFile, or null for an unknown ID.
        /// </summary>
        public string RMGetFileName(IRemotingClient sender)
        {
            try
            {
                sender.Ping();
            }
            catch { }
            RemoteDebuggerServer server;
            if (servers.TryGetValue(sender.ClientID, out server))
            {
                return server.SourceFile;
            }
            return null;
        }
        /// <summary>
        /// Raises BreakpointRemoved on the owning server, with that server as sender.
        /// </summary>
        public void RMBreakpointRemoved(IRemotingClient sender, IBreakpointLocation breakpointInfo)
        {
            try
            {
                sender.Ping();
            }
            catch { }
            RemoteDebuggerServer server;
            if (servers.TryGetValue(sender.ClientID, out server))
            {
                server.OnBreakpointRemoved(server, breakpointInfo);
            }
        }
        /// <summary>
        /// Raises BreakpointAdded on the owning server, with that server as sender.
        /// </summary>
        public void RMBreakpointAdded(IRemotingClient sender, IBreakpointLocation breakpointInfo)
        {
            try
            {
                sender.Ping();
            }
            catch { }
            RemoteDebuggerServer server;
            if (servers.TryGetValue(sender.ClientID, out server))
            {
                server.OnBreakpointAdded(server, breakpointInfo);
            }
        }

        /// <summary>
        /// Sets the flag the launcher thread waits on; this works only because the client ID was
        /// placed in servers before the process was started.
        /// </summary>
        public void RMClientStarted(IRemotingClient sender)
        {
            try
            {
                sender.Ping();
            }
            catch { }
            RemoteDebuggerServer server;
            if (servers.TryGetValue(sender.ClientID, out server))
            {
                server.clientStarted = true;
            }
        }
        /// <summary>
        /// Terminates the whole hosting process with exit code 0, not just the debugging session.
        /// </summary>
        public void RMClose()
        {
            Environment.Exit(0);
        }
        public string RMServerID
        {
            get { return serverID; }
        }

        /// <summary>
        /// Has a side effect: pings the client, which clears the client field and raises DebugEnded
        /// if the ping fails with RemotingException; returns true only while a client is still
        /// held.
        /// </summary>
        public bool RMStillActive
        {
            get
            {
                clientInstance.Ping();
                return (remoteDebuggerClient != null);
            }
        }

        /// <summary>
        /// Returns the text supplied by the owning server's GetSource handler: null when that
        /// server has no handler, and string.Empty when the client ID is unknown.
        /// </summary>
        public string RMGetSource(IRemotingClient sender)
        {
            string source = string.Empty;
            try
            {
                sender.Ping();
            }
            catch { }
            RemoteDebuggerServer server;
            if (servers.TryGetValue(sender.ClientID, out server))
            {
                server.OnGetSource(server, out source);
            }
            return source;
        }


        /// <summary>
        /// Unlike the simpler callbacks, the outer catch also swallows exceptions from the lookup
        /// and the event raise, so none is returned to the client.
        /// </summary>
        public void RMDebugStarting(IRemotingClient sender, DebuggerStateChangedEventArgs e)
        {
            try
            {
                try
                {
                    sender.Ping();
                }
                catch { }
                RemoteDebuggerServer server;
                if (servers.TryGetValue(sender.ClientID, out server))
                {
                    server.OnDebugStarting(server, e);
                }
            }
            catch { }
        }
        /// <summary>
        /// Raises DebugStarted on the owning server, swallowing any exception like RMDebugStarting.
        /// </summary>
        public void RMDebugStarted(IRemotingClient sender, DebuggerStateChangedEventArgs e)
        {
            try
            {
                try
                {
                    sender.Ping();
                }
                catch { }
                RemoteDebuggerServer server;
                if (servers.TryGetValue(sender.ClientID, out server))
                {
                    server.OnDebugStarted(server, e);
                }
            }
            catch { }
        }
        /// <summary>
        /// Clears the owning server's client field; the setter then raises DebugEnded and
        /// unregisters the ID, so no separate event call is needed here.
        /// </summary>
        public void RMDebugEnded(IRemotingClient sender, DebuggerStateChangedEventArgs e)
        {
            try
            {
                try
                {
                    sender.Ping();
                }
                catch { }
                RemoteDebuggerServer server;
                if (servers.TryGetValue(sender.ClientID, out server))
                {
                    server.remoteDebuggerClient = null;
                }
            }
            catch { }
        }


        /// <summary>
        /// Raises BreakpointHit; when the invoker requires marshaling, the raise is queued and this
        /// call returns before handlers run.
        /// </summary>
        public void RMBreakpointHit(IRemotingClient sender, IBreakPointInfo breakpointInfo)
        {
            try
            {
                sender.Ping();
            }
            catch { }
            RemoteDebuggerServer server;
            if (servers.TryGetValue(sender.ClientID, out server))
            {
                server.OnBreakpointHit(server, breakpointInfo);
            }
        }

        /// <summary>
        /// Raises ErrorRaised on the owning server.
        /// </summary>
        public void RMErrorRaised(IRemotingClient sender, IErrorInfo errorInfo)
        {
            try
            {
                sender.Ping();
            }
            catch { }
            RemoteDebuggerServer server;
            if (servers.TryGetValue(sender.ClientID, out server))
            {
                server.OnErrorRaised(server, errorInfo);
            }
        }
        /// <summary>
        /// Forwards output items; OnWriteToOutPut traces them only when a WriteToOutPut handler
        /// exists.
        /// </summary>
        public void RMWriteToOutPut(IRemotingClient sender, List<object> data)
        {
            try
            {
                sender.Ping();
            }
            catch { }
            RemoteDebuggerServer server;
            if (servers.TryGetValue(sender.ClientID, out server))
            {
                server.OnWriteToOutPut(server, data);
            }
        }
        /// <summary>
        /// Forwards error output; OnWriteErrorLineToOutPut traces it even when no handler is
        /// attached.
        /// </summary>
        public void RMWriteErrorLineToOutPut(IRemotingClient sender, List<object> data)
        {
            try
            {
                sender.Ping();
            }
            catch { }
            RemoteDebuggerServer server;
            if (servers.TryGetValue(sender.ClientID, out server))
            {
                server.OnWriteErrorLineToOutPut(server, data);
            }
        }
        /// <summary>
        /// Every event here uses the same accessor pattern: add first removes the handler, so
        /// subscribing the same delegate twice leaves it registered once and it fires once.
        /// </summary>
        WriteToOutPutEventHandler writeErrorLineToOutPut;
        public event WriteToOutPutEventHandler WriteErrorLineToOutPut
        {
            add
            {
                this.writeErrorLineToOutPut -= value;
                this.writeErrorLineToOutPut += value;
            }
            remove
            {
                this.writeErrorLineToOutPut -= value;
            }
        }

        /// <summary>
        /// When marshaling is needed, BeginInvoke queues this same method on the invoker's thread,
        /// where InvokeRequired is false and the else branch runs; tracing happens there, so each
        /// item is traced once. Line endings are normalized in two steps: "a\r\nb\nc" first becomes
        /// "a\nb\nc", then each \n becomes Environment.NewLine, so existing \r\n pairs are not
        /// doubled.
        /// </summary>
        void OnWriteErrorLineToOutPut(object sender, List<object> data)
        {
            if (writeErrorLineToOutPut != null)
            {
                if (invoker != null && invoker.InvokeRequired)
                {
                    invoker.BeginInvoke(new WriteToOutPutEventHandler(OnWriteErrorLineToOutPut), new object[] { sender, data });
                }
                else
                {
                    foreach(object o in data)
                        TraceErrorLine(o.ToString().Replace("\r\n", "\n").Replace("\n",Environment.NewLine));
                    
                    writeErrorLineToOutPut(sender, data);
                }
            }
            else
            {
                // With no handler, items are still traced, on the calling thread.
                foreach(object o in data)
                    TraceErrorLine(o.ToString().Replace("\r\n", "\n").Replace("\n", Environment.NewLine));
            }
        }

        /// <summary>
        /// Catches only RemotingException; other exceptions from the lookup or event raise go back
        /// to the client.
        /// </summary>
        public void RMResumeFromBreakpoint(IRemotingClient sender, IBreakPointInfo breakpointInfo)
        {
            try
            {
                try
                {
                    sender.Ping();
                }
                catch { }
                RemoteDebuggerServer server;
                if (servers.TryGetValue(sender.ClientID, out server))
                {
                    server.OnResumeFromBreakpoint(server, breakpointInfo);
                }
            }
            catch ( RemotingException )
	        {		 
        		
	        }
        }

        /// <summary>
        /// Passes a Windows Forms Cursor to the owning server's SetMouseCursor handlers.
        /// </summary>
        public void RMSetMouseCursor(IRemotingClient sender, Cursor cursor)
        {
            try
            {
                sender.Ping();
            }
            catch { }
            RemoteDebuggerServer server;
            if (servers.TryGetValue(sender.ClientID, out server))
            {
                server.OnSetMouseCursor(server, cursor);
            }
        }

        /// <summary>
        /// Reports the line for the current statement marker; only RemotingException is swallowed.
        /// </summary>
        public void RMSetCurrentStatementSpanIndicator(IRemotingClient sender, int line)
        {
            try
            {
                try
                {
                    sender.Ping();
                }
                catch { }

                RemoteDebuggerServer server;
                if (servers.TryGetValue(sender.ClientID, out server))
                {
                    server.OnSetCurrentStatementSpanIndicator(server, line);
                }
            }
            catch ( RemotingException )
            {
            }
        }

        /// <summary>
        /// Raises SetBreakpointOnStartup on the owning server.
        /// </summary>
        public void RMSetBreakpointOnStartup(IRemotingClient sender, EventArgs e)
        {
            try
            {
                try
                {
                    sender.Ping();
                }
                catch { }
                RemoteDebuggerServer server;
                if (servers.TryGetValue(sender.ClientID, out server))
                {
                    server.OnSetBreakpointOnStartup(server, e);
                }
            }
            catch (RemotingException)
            {
            }
         }

        /// <summary>
        /// Raises SetBreakPoint with the line number.
        /// </summary>
        public void RMSetBreakPoint(IRemotingClient sender, int line)
        {
            try
            {
                try
                {
                    sender.Ping();
                }
                catch { }
                RemoteDebuggerServer server;
                if (servers.TryGetValue(sender.ClientID, out server))
                {
                    server.OnSetBreakPoint(server, line);
                }
            }
            catch ( RemotingException )
	        {		 
        		
	        }
       }

        /// <summary>
        /// Reports a breakpoint moving from one line to another.
        /// </summary>
        public void RMBreakPointPositionChanged(IRemotingClient sender, int oldBreakpointLocation, int newBreakpointLocation)
        {
            try
            {
                try
                {
                    sender.Ping();
                }
                catch { }
                RemoteDebuggerServer server;
                if (servers.TryGetValue(sender.ClientID, out server))
                {
                    server.OnBreakPointPositionChanged(server, oldBreakpointLocation, newBreakpointLocation);
                }
            }
            catch ( RemotingException )
	        {		 
        		
	        }
       }

        /// <summary>
        /// Empty body; a successful call only shows the server is reachable.
        /// </summary>
        public void RMPing()
        {
        }

        #endregion

        #region IDebugger Members

        /// <summary>
        /// Returns the client's breakpoint list, or null when no client is connected or the call
        /// fails with RemotingException.
        /// </summary>
        public List<IBreakpointLocation> GetBreakpoints()
        {
            if ( clientInstance != null)
            {
                return clientInstance.GetBreakpoints();
            }
            return null;
        }


        /// <summary>
        /// Run-control commands (Stop, Restart, Break, Continue, StepInto, StepOver) launch a
        /// client when none is connected, and the command becomes the client's first command; a
        /// launch failure is rethrown wrapped with a message. Every other command, and these six
        /// when a client exists, goes to ClientInstance, which drops it while no client is
        /// connected.
        /// </summary>
        public void ProcessCommand(BarCommand command)
        {
            if (command == BarCommand.Stop || command == BarCommand.Restart
                || command == BarCommand.Break || command == BarCommand.Continue
                || command == BarCommand.StepInto || command == BarCommand.StepOver )
            {
                if (remoteDebuggerClient == null)
                {
                    try
                    {
                        StartNewClient(command);
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Failed to create debugger console.\n" + e.Message, e);
                    }
                }
                else
                {
                    clientInstance.ProcessCommand(command);
                }
            }
            else
            {
                clientInstance.ProcessCommand(command);
            }
        }
        /// <summary>
        /// False when no client is connected or the call fails with RemotingException.
        /// </summary>
        public bool IsRunning()
        {
            return clientInstance.IsRunning();
        }
        /// <summary>
        /// Breakpoint edits are dropped while no client is connected; they are not queued for a
        /// later client.
        /// </summary>
        public void ToggleBreakpoint(int line)
        {
            clientInstance.ToggleBreakpoint(line);
        }
        public void AddBreakpoint(int line)
        {
            clientInstance.AddBreakpoint(line);
        }
        public void RemoveBreakpoint(int line)
        {
            clientInstance.RemoveBreakpoint(line);
        }


        string sourceFile;
        /// <summary>
        /// The setter forwards to the connected client, if any, then caches the value; the cache is
        /// what the launcher pushes to a new client and what RMGetFileName returns.
        /// </summary>
        public string SourceFile
        {
            get
            {
                return sourceFile;
            }
            set
            {
                clientInstance.SourceFile = value;
                sourceFile = value;
            }
        }

        GetSourceEventHandler getSource;
        public event GetSourceEventHandler GetSource
        {
            add
            {
                this.getSource -= value;
                this.getSource += value;
            }
            remove
            {
                this.getSource -= value;
            }
        }

        /// <summary>
        /// Runs on the calling thread with no invoker marshaling, since the out value has to come
        /// back synchronously. Passes this as sender rather than the sender argument; with several
        /// handlers, the out value of the last one is kept.
        /// </summary>
        void OnGetSource(Debugger.Common.IDebugger sender, out string source)
        {
            if (getSource != null)
            {
                getSource(this, out source);
                return;
            }
            source = null;
        }
        EventHandler setBreakpointOnStartup;
        public event EventHandler SetBreakpointOnStartup
        {
            add
            {
                this.setBreakpointOnStartup -= value;
                this.setBreakpointOnStartup += value;
            }
            remove
            {
                this.setBreakpointOnStartup -= value;
            }
        }

        /// <summary>
        /// Same marshal-or-raise shape as the other On methods: queue this method on the invoker
        /// thread when required, otherwise raise directly; with no handler nothing happens.
        /// </summary>
        void OnSetBreakpointOnStartup(object sender, EventArgs e)
        {
            if (setBreakpointOnStartup != null)
            {
                if (invoker != null && invoker.InvokeRequired)
                {
                    invoker.BeginInvoke(new EventHandler(OnSetBreakpointOnStartup), new object[] { sender, e });
                }
                else
                {
                    setBreakpointOnStartup(sender, e);
                }
            }
        }
        /// <summary>
        /// Field-like event holding the handlers; the public BreakpointHit accessors wrap it.
        /// </summary>
        event BreakpointHitEventHandler breakpointHit;
        public event BreakpointHitEventHandler BreakpointHit
        {
            add
            {
                this.breakpointHit -= value;
                this.breakpointHit += value;
            }
            remove
            {
                this.breakpointHit -= value;
            }
        }
        /// <summary>
        /// Queued with its arguments boxed into an object array, then raised directly once on the
        /// invoker thread.
        /// </summary>
        void OnBreakpointHit(object sender, IBreakPointInfo breakpointInfo)
        {
            if (breakpointHit != null)
            {
                if (invoker != null && invoker.InvokeRequired)
                {
                    invoker.BeginInvoke(new BreakpointHitEventHandler(OnBreakpointHit), new object[] { sender, breakpointInfo });
                }
                else
                {
                    breakpointHit(sender, breakpointInfo);
                }
            }
        }

        ErrorRaisedEventHandler errorRaised;

        public event ErrorRaisedEventHandler ErrorRaised
        {
            add
            {
                this.errorRaised -= value;
                this.errorRaised += value;
            }
            remove
            {
                this.errorRaised -= value;
            }
        }

        /// <summary>
        /// Raises ErrorRaised on the invoker thread when one requires it, otherwise on the calling
        /// thread.
        /// </summary>
        void OnErrorRaised(object sender, IErrorInfo errorInfo)
        {
            if (errorRaised != null)
            {
                if (invoker != null && invoker.InvokeRequired)
                {
                    invoker.BeginInvoke(new ErrorRaisedEventHandler(OnErrorRaised), new object[] { sender, errorInfo });
                }
                else
                {
                    errorRaised(sender, errorInfo);
                }
            }
        }
        BreakPointPositionChangedEventHandler breakPointPositionChanged;
        public event BreakPointPositionChangedEventHandler BreakPointPositionChanged
        {
            add
            {
                this.breakPointPositionChanged -= value;
                this.breakPointPositionChanged += value;
            }
            remove
            {
                this.breakPointPositionChanged -= value;
            }
        }

        /// <summary>
        /// The old and new line numbers are passed through unchanged to the handlers.
        /// </summary>
        void OnBreakPointPositionChanged(object sender, int oldBreakpointLocation, int newBreakpointLocation)
        {
            if (breakPointPositionChanged != null)
            {
                if (invoker != null && invoker.InvokeRequired)
                {
                    invoker.BeginInvoke(new BreakPointPositionChangedEventHandler(OnBreakPointPositionChanged), new object[] { sender, oldBreakpointLocation, newBreakpointLocation });
                }
                else
                {
                    breakPointPositionChanged(sender, oldBreakpointLocation, newBreakpointLocation);
                }
            }
        }
        SetCurrentStatementSpanIndicatorEventHandler setCurrentStatementSpanIndicator;
        public event SetCurrentStatementSpanIndicatorEventHandler SetCurrentStatementSpanIndicator
        {
            add
            {
                this.setCurrentStatementSpanIndicator -= value;
                this.setCurrentStatementSpanIndicator += value;
            }
            remove
            {
                this.setCurrentStatementSpanIndicator -= value;
            }
        }

        void OnSetCurrentStatementSpanIndicator(object sender, int line)
        {
            if (setCurrentStatementSpanIndicator != null)
            {
                if (invoker != null && invoker.InvokeRequired)
                {
                    invoker.BeginInvoke(new SetCurrentStatementSpanIndicatorEventHandler(OnSetCurrentStatementSpanIndicator), new object[] { sender, line });
                }
                else
                {
                    setCurrentStatementSpanIndicator(sender, line);
                }
            }
        }
        SetMouseCursorEventHandler setMouseCursor;
        public event SetMouseCursorEventHandler SetMouseCursor
        {
            add
            {
                this.setMouseCursor -= value;
                this.setMouseCursor += value;
            }
            remove
            {
                this.setMouseCursor -= value;
            }
        }

        void OnSetMouseCursor(object sender, Cursor cursor)
        {
            if (setMouseCursor != null)
            {
                if (invoker != null && invoker.InvokeRequired)
                {
                    invoker.BeginInvoke(new SetMouseCursorEventHandler(OnSetMouseCursor), new object[] { sender, cursor });
                }
                else
                {
                    setMouseCursor(sender, cursor);
                }
            }
        }
        SetBreakPointEventHandler setBreakPoint;
        public event SetBreakPointEventHandler SetBreakPoint
        {
            add
            {
                this.setBreakPoint -= value;
                this.setBreakPoint += value;
            }
            remove
            {
                this.setBreakPoint -= value;
            }
        }

        void OnSetBreakPoint(object sender, int line)
        {
            if (setBreakPoint != null)
            {
                if (invoker != null && invoker.InvokeRequired)
                {
                    invoker.BeginInvoke(new SetBreakPointEventHandler(OnSetBreakPoint), new object[] { sender, line });
                }
                else
                {
                    setBreakPoint(sender, line);
                }
            }
        }
        ResumeFromBreakpointEventHandler resumeFromBreakpoint;
        public event ResumeFromBreakpointEventHandler ResumeFromBreakpoint
        {
            add
            {
                this.resumeFromBreakpoint -= value;
                this.resumeFromBreakpoint += value;
            }
            remove
            {
                this.resumeFromBreakpoint -= value;
            }
        }

        void OnResumeFromBreakpoint(object sender, IBreakPointInfo breakpointInfo)
        {
            if (resumeFromBreakpoint != null)
            {
                if (invoker != null && invoker.InvokeRequired)
                {
                    invoker.BeginInvoke(new ResumeFromBreakpointEventHandler(OnResumeFromBreakpoint), new object[] { sender, breakpointInfo });
                }
                else
                {
                    resumeFromBreakpoint(sender, breakpointInfo);
                }
            }
        }
        WriteToOutPutEventHandler writeToOutPut;
        public event WriteToOutPutEventHandler WriteToOutPut
        {
            add
            {
                this.writeToOutPut -= value;
                this.writeToOutPut += value;
            }
            remove
            {
                this.writeToOutPut -= value;
            }
        }

        /// <summary>
        /// Traces and raises only when a handler exists; the trace runs on the invoker thread after
        /// marshaling, with the same two-step newline normalization as the error path.
        /// </summary>
        void OnWriteToOutPut(object sender, List<object> data)
        {
            if (writeToOutPut != null)
            {
                if (invoker != null && invoker.InvokeRequired)
                {
                    invoker.BeginInvoke(new WriteToOutPutEventHandler(OnWriteToOutPut), new object[] { sender, data });
                }
                else
                {
                    string newLine = Environment.NewLine;
                    foreach(object o in data)
                        Trace(o.ToString().Replace("\r\n", "\n").Replace("\n",newLine));
                    
                    writeToOutPut(sender, data);
                }
            } 
        }

        DebuggerStateChangedEventHandler debugStarting;
        public event DebuggerStateChangedEventHandler DebugStarting
        {
            add
            {
                this.debugStarting -= value;
                this.debugStarting += value;
            }
            remove
            {
                this.debugStarting -= value;
            }
        }

        void OnDebugStarting(object sender, DebuggerStateChangedEventArgs e)
        {
            if (debugStarting != null)
            {
                if (invoker != null && invoker.InvokeRequired)
                {
                    invoker.BeginInvoke(new DebuggerStateChangedEventHandler(OnDebugStarting), new object[] { sender, e });
                }
                else
                {
                    debugStarting(sender, e);
                }
            }
        }
        DebuggerStateChangedEventHandler debugStarted;
        public event DebuggerStateChangedEventHandler DebugStarted
        {
            add
            {
                this.debugStarted -= value;
                this.debugStarted += value;
            }
            remove
            {
                this.debugStarted -= value;
            }
        }

        void OnDebugStarted(object sender, DebuggerStateChangedEventArgs e)
        {
            if (debugStarted != null)
            {
                if (invoker != null && invoker.InvokeRequired)
                {
                    invoker.BeginInvoke(new DebuggerStateChangedEventHandler(OnDebugStarted), new object[] { sender, e });
                }
                else
                {
                    debugStarted(sender, e);
                }
            }
        }
        DebuggerStateChangedEventHandler debugEnded;
        public event DebuggerStateChangedEventHandler DebugEnded
        {
            add
            {
                this.debugEnded -= value;
                this.debugEnded += value;
            }
            remove
            {
                this.debugEnded -= value;
            }
        }

        /// <summary>
        /// Raised by a failed launch and by clearing the client field, which RMDebugEnded and any
        /// RemotingException in ClientInstance do; queued through BeginInvoke when the invoker
        /// requires it.
        /// </summary>
        void OnDebugEnded(object sender, DebuggerStateChangedEventArgs e)
        {
            if (debugEnded != null)
            {
                if (invoker != null && invoker.InvokeRequired)
                {
                    invoker.BeginInvoke(new DebuggerStateChangedEventHandler(OnDebugEnded), new object[] { sender, e });
                }
                else
                {
                    debugEnded(sender, e);
                }
            }
        }
        BreakpointAddedEventHandler breakpointAdded;
        public event BreakpointAddedEventHandler BreakpointAdded
        {
            add
            {
                this.breakpointAdded -= value;
                this.breakpointAdded += value;
            }
            remove
            {
                this.breakpointAdded -= value;
            }
        }

        /// <summary>
        /// Raises BreakpointAdded with the location reported by the client.
        /// </summary>
        void OnBreakpointAdded(object sender, IBreakpointLocation e)
        {
            if (breakpointAdded != null)
            {
                if (invoker != null && invoker.InvokeRequired)
                {
                    invoker.BeginInvoke(new BreakpointAddedEventHandler(OnBreakpointAdded), new object[] { sender, e });
                }
                else
                {
                    breakpointAdded(sender, e);
                }
            }
        }

        BreakpointRemovedEventHandler breakpointRemoved;
        public event BreakpointRemovedEventHandler BreakpointRemoved
        {
            add
            {
                this.breakpointRemoved -= value;
                this.breakpointRemoved += value;
            }
            remove
            {
                this.breakpointRemoved -= value;
            }
        }

        void OnBreakpointRemoved(object sender, IBreakpointLocation e)
        {
            if (breakpointRemoved != null)
            {
                if (invoker != null && invoker.InvokeRequired)
                {
                    invoker.BeginInvoke(new BreakpointRemovedEventHandler(OnBreakpointRemoved), new object[] { sender, e });
                }
                else
                {
                    breakpointRemoved(sender, e);
                }
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Optional trace sink; each Trace helper does nothing while it is null.
        /// </summary>
        ITracert tracert;
        public ITracert Tracert
        {
            get { return tracert; }
            set { tracert = value; }
        }
        /// <summary>
        /// Appends Environment.NewLine before writing to the normal output.
        /// </summary>
        void TraceLine(string data)
        {
            if (Tracert != null)
            {
                Tracert.Write(data + Environment.NewLine);
            }
        }
        void Trace(string data)
        {
            if (Tracert != null)
            {
                Tracert.Write(data);
            }
        }
        void TraceError(string data)
        {
            if (Tracert != null)
            {
                Tracert.WriteError(data);
            }
        }
        /// <summary>
        /// Appends Environment.NewLine and writes through WriteErrorLine.
        /// </summary>
        void TraceErrorLine(string data)
        {
            if (Tracert != null)
            {
                Tracert.WriteErrorLine(data + Environment.NewLine);
            }
        }
        string arguments;

        /// <summary>
        /// Like SourceFile: forwarded to a connected client and cached for the next launch.
        /// </summary>
        public string Arguments
        {
            get { return arguments; }
            set
            {
                clientInstance.Arguments = value;
                arguments = value;
            }
        }

        #endregion

        #region ISponsor Members

        /// <summary>
        /// As a lease sponsor, asks for one more day each time the lease manager calls.
        /// </summary>
        public TimeSpan Renewal(ILease lease)
        {
            return TimeSpan.FromDays(1);
        }

        #endregion

        /// <summary>
        /// Local IRemotingClient standing in for the remote one: most members read
        /// server.remoteDebuggerClient, call it if non-null, and on RemotingException clear that
        /// field, which raises DebugEnded and unregisters the client. With no client, getters
        /// return null or false and setters and commands are dropped.
        /// </summary>
        class ClientInstance : IRemotingClient
        {
            RemoteDebuggerServer server;
            /// <summary>
            /// Kept so ShowConsole can be set before any client exists.
            /// </summary>
            bool showConsole;
            public ClientInstance(RemoteDebuggerServer server)
            {
                this.server = server;
            }
            #region IRemotingClient Members

            #region IRemotingClient Interface

            public string ClientID
            {
                get { throw new Exception("The method or operation is not implemented."); }
            }

            public global::Debugger.Common.IDebugger Debugger
            {
                get { throw new Exception("The method or operation is not implemented."); }
            }

            public PowerShellDebuggerConsole.IRemotingServer RemotingServer
            {
                get { throw new Exception("The method or operation is not implemented."); }
            }
            #endregion

            public string SourceFile
            {
                get
                {
                    if (server.remoteDebuggerClient != null)
                    {
                        try
                        {
                            return server.remoteDebuggerClient.SourceFile;
                        }
                        catch (RemotingException)
                        {
                            server.remoteDebuggerClient = null;
                        }
                    }
                    return null;
                }
                set
                {
                    if (server.remoteDebuggerClient != null)
                    {
                        try
                        {
                            server.remoteDebuggerClient.SourceFile = value;
                        }
                        catch (RemotingException)
                        {
                            server.remoteDebuggerClient = null;
                        }
                    }
                }
            }
            
            public string Arguments
            {
                get
                {
                    if (server.remoteDebuggerClient != null)
                    {
                        try
                        {
                            return server.remoteDebuggerClient.Arguments;
                        }
                        catch(RemotingException)
                        {
                            server.remoteDebuggerClient = null;
                        }
                    }
                    return null;
                }
                set
                {
                    if (server.remoteDebuggerClient != null)
                    {
                        try
                        {
                            server.remoteDebuggerClient.Arguments = value;
                        }
                        catch(RemotingException)
                        {
                            server.remoteDebuggerClient = null;
                        }
                    }
                }
            }

            /// <summary>
            /// Reads the field into a local so the null check and the call use the same proxy even
            /// if another thread clears the field in between.
            /// </summary>
            public void Ping()
            {
                IRemotingClient client = server.remoteDebuggerClient;
                try
                {
                    if (client != null)
                        client.Ping();
                }
                catch (RemotingException)
                {
                    server.remoteDebuggerClient = null;
                }
            }

            public IBreakPointInfo CurrentBreakPoint(string BreakPointID)
            {
                throw new Exception("The method or operation is not implemented.");
            }

            #region IDebugger Members

            /// <summary>
            /// Drops the command silently when no client is connected.
            /// </summary>
            public void ProcessCommand(BarCommand command)
            {
                IRemotingClient client = server.remoteDebuggerClient;
                try
                {
                    if (client != null)
                        client.ProcessCommand(command);
                }
                catch ( RemotingException )
                {
                    server.remoteDebuggerClient = null;
                }
            }
            public bool IsRunning()
            {
                IRemotingClient client = server.remoteDebuggerClient;
                if (client != null)
                {
                    try
                    {
                        return client.IsRunning();
                    }
                    catch (RemotingException)
                    {
                        server.remoteDebuggerClient = null;
                        return false;
                    }
                }
                return false;
            }
            public void ToggleBreakpoint(int line)
            {
                IRemotingClient client = server.remoteDebuggerClient;
                if (client != null)
                {
                    try
                    {
                        client.ToggleBreakpoint(line);
                    }
                    catch ( RemotingException )
                    {
                        server.remoteDebuggerClient = null;
                    }
                }
            }
            public void AddBreakpoint(int line)
            {
                IRemotingClient client = server.remoteDebuggerClient;
                if (client != null)
                {
                    try
                    {
                        client.AddBreakpoint(line);
                    }
                    catch (RemotingException)
                    {
                        server.remoteDebuggerClient = null;
                    }
                }
            }
            public void RemoveBreakpoint(int line)
            {
                IRemotingClient client = server.remoteDebuggerClient;
                if (client != null)
                {
                    try
                    {
                        client.RemoveBreakpoint(line);
                    }
                    catch (RemotingException)
                    {
                        server.remoteDebuggerClient = null;
                    }
                }
            }
            /// <summary>
            /// Null covers both no client and a failed remote call.
            /// </summary>
            public List<IBreakpointLocation> GetBreakpoints()
            {
                IRemotingClient client = server.remoteDebuggerClient;
                if ( client != null )
                {
                    try
                    {
                        return client.GetBreakpoints();
                    }
                    catch (RemotingException)
                    {
                        server.remoteDebuggerClient = null;
                    }
                }
                return null;
            }
            #endregion


            /// <summary>
            /// The getter prefers the live client's value and falls back to the cached one; the
            /// setter caches first, then forwards.
            /// </summary>
            public bool ShowConsole
            {
                get
                {
                    IRemotingClient client = server.remoteDebuggerClient;
                    if ( client != null)
                    {
                        try
                        {
                            return client.ShowConsole;
                        }
                        catch (RemotingException)
                        {
                            server.remoteDebuggerClient = null;
                        }
                    }
                    return showConsole;
                }
                set
                {
                    showConsole = value;
                    IRemotingClient client = server.remoteDebuggerClient;
                    if (client != null)
                    {
                        try
                        {
                            client.ShowConsole = value;
                        }
                        catch (RemotingException)
                        {
                            server.remoteDebuggerClient = null;
                        }
                    }
                }
            }
            #endregion
        }
    }
}
