// STAND-IN for Windows PowerShell's Runspaces API (RunspaceConfiguration, Runspace, Pipeline ...): only what the
// project calls. A Runspace opens one engine process (Engine.cs); its pipelines run there.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation.Host;
using System.Threading;

namespace System.Management.Automation.Runspaces
{
    public class ScriptConfigurationEntry
    {
        public ScriptConfigurationEntry(string name, string definition) { Name = name; Definition = definition; }
        public string Name { get; private set; }
        public string Definition { get; private set; }
    }

    public class RunspaceConfigurationEntryCollection<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();

        public T this[int index] { get { return _items[index]; } }
        public void Append(T item) { _items.Add(item); }
        /// <summary>Back to the state the configuration was created with: empty.</summary>
        public void Reset() { _items.Clear(); }
        public IEnumerator<T> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return _items.GetEnumerator(); }
    }

    public class CmdletConfigurationEntry
    {
        public CmdletConfigurationEntry(Type implementingType) { ImplementingType = implementingType; }
        public Type ImplementingType { get; private set; }
    }

    public class RunspaceConfiguration
    {
        private readonly RunspaceConfigurationEntryCollection<ScriptConfigurationEntry> _scripts = new RunspaceConfigurationEntryCollection<ScriptConfigurationEntry>();
        private readonly RunspaceConfigurationEntryCollection<CmdletConfigurationEntry> _cmdlets = new RunspaceConfigurationEntryCollection<CmdletConfigurationEntry>();

        /// <summary>The cmdlets this assembly implements: Out-LineOutput.</summary>
        public static RunspaceConfiguration Create()
        {
            // Holds Out-LineOutput alone, unlike PowerShell's Create, which loads the built-in
            // snap-ins with their cmdlets, providers and formats.
            RunspaceConfiguration configuration = new RunspaceConfiguration();
            configuration._cmdlets.Append(new CmdletConfigurationEntry(typeof(Microsoft.PowerShell.Commands.Internal.Format.OutLineOutputCommand)));
            return configuration;
        }

        public RunspaceConfigurationEntryCollection<ScriptConfigurationEntry> Scripts { get { return _scripts; } }
        public RunspaceConfigurationEntryCollection<CmdletConfigurationEntry> Cmdlets { get { return _cmdlets; } }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(PSHost host) { return CreateRunspace(host, RunspaceConfiguration.Create()); }
        public static Runspace CreateRunspace(PSHost host, RunspaceConfiguration runspaceConfiguration) { return new Runspace(host, runspaceConfiguration); }
    }

    public enum RunspaceState { BeforeOpen, Opening, Opened, Closed, Closing, Broken }

    public class RunspaceStateInfo
    {
        internal RunspaceStateInfo(RunspaceState state) { State = state; }
        public RunspaceState State { get; private set; }
    }

    public class RunspaceStateEventArgs : EventArgs
    {
        internal RunspaceStateEventArgs(RunspaceStateInfo info) { RunspaceStateInfo = info; }
        public RunspaceStateInfo RunspaceStateInfo { get; private set; }
    }

    public class SessionStateProxy
    {
        private readonly Runspace _runspace;
        internal readonly Dictionary<string, object> Pending = new Dictionary<string, object>();

        internal SessionStateProxy(Runspace runspace) { _runspace = runspace; }

        public void SetVariable(string name, object value)
        {
            if (_runspace.engine == null) Pending[name] = value;
            else _runspace.engine.SetVariable(name, value);
        }
    }

    public class Runspace : IDisposable
    {
        [ThreadStatic] private static Runspace _default;
        private readonly object _closing = new object();
        internal readonly PSHost Host;
        // StatementParser reads the engine by this name and calls its ParseScriptBlock
        internal EngineConnection engine;

        internal Runspace(PSHost host, RunspaceConfiguration configuration)
        {
            Host = host;
            RunspaceConfiguration = configuration;
            RunspaceStateInfo = new RunspaceStateInfo(RunspaceState.BeforeOpen);
            SessionStateProxy = new SessionStateProxy(this);
        }

        public static Runspace DefaultRunspace { get { return _default; } set { _default = value; } }
        public RunspaceConfiguration RunspaceConfiguration { get; private set; }
        public RunspaceStateInfo RunspaceStateInfo { get; private set; }
        public SessionStateProxy SessionStateProxy { get; private set; }
        public event EventHandler<RunspaceStateEventArgs> StateChanged;

        private void SetState(RunspaceState state)
        {
            RunspaceStateInfo = new RunspaceStateInfo(state);
            EventHandler<RunspaceStateEventArgs> handler = StateChanged;
            if (handler != null) handler(this, new RunspaceStateEventArgs(RunspaceStateInfo));
        }

        /// <summary>
        /// No state check here: PowerShell throws InvalidRunspaceStateException when a runspace
        /// that is not BeforeOpen is opened.
        /// </summary>
        public void Open()
        {
            SetState(RunspaceState.Opening);
            engine = new EngineConnection(this);
            engine.Open(RunspaceConfiguration.Scripts, SessionStateProxy.Pending);
            SetState(RunspaceState.Opened);
        }

        public Pipeline CreatePipeline(string command) { return CreatePipeline(command, false); }

        /// <summary>
        /// addToHistory is ignored here, unlike PowerShell, which records the command in the
        /// session history when it is true.
        /// </summary>
        public Pipeline CreatePipeline(string command, bool addToHistory)
        {
            Pipeline pipeline = new Pipeline(this, false);
            pipeline.Commands.AddScript(command);
            return pipeline;
        }

        /// <summary>A pipeline that runs while the runspace's pipeline waits in a host call, in its scope.</summary>
        public Pipeline CreateNestedPipeline(string command, bool addToHistory)
        {
            // addToHistory is ignored here as well.
            Pipeline pipeline = new Pipeline(this, true);
            pipeline.Commands.AddScript(command);
            return pipeline;
        }

        public void Close()
        {
            lock (_closing)
            {
                if (RunspaceStateInfo.State == RunspaceState.Closed) return;
                SetState(RunspaceState.Closing);
                if (engine != null) engine.Close();
                SetState(RunspaceState.Closed);
            }
        }

        public void CloseAsync() { new Thread(Close) { IsBackground = true }.Start(); }
        public void Dispose() { Close(); }
    }

    [Flags]
    public enum PipelineResultTypes { None = 0, Output = 1, Error = 2 }

    public class Command
    {
        /// <summary>
        /// The second argument is taken as useLocalScope here; in PowerShell, Command(string, bool)
        /// reads it as isScript, and useLocalScope is the third argument of a three-argument
        /// overload.
        /// </summary>
        public Command(string command, bool useLocalScope)
        {
            CommandText = command;
            UseLocalScope = useLocalScope;
        }

        public string CommandText { get; private set; }
        public bool UseLocalScope { get; private set; }
        internal bool MergesErrors { get; private set; }

        public void MergeMyResults(PipelineResultTypes myResult, PipelineResultTypes toResult)
        {
            MergesErrors = myResult == PipelineResultTypes.Error && toResult == PipelineResultTypes.Output;
        }
    }

    public class CommandCollection : Collection<Command>
    {
        public void AddScript(string scriptContents) { AddScript(scriptContents, false); }
        public void AddScript(string scriptContents, bool useLocalScope) { Add(new Command(scriptContents, useLocalScope)); }
    }

    public class PipelineReader<T>
    {
        private readonly Queue<T> _items = new Queue<T>();
        private bool _open = true;

        public event EventHandler DataReady;

        public int Count { get { lock (_items) return _items.Count; } }
        public void Close() { _open = false; }

        public Collection<T> NonBlockingRead()
        {
            lock (_items)
            {
                Collection<T> read = new Collection<T>(_items.ToList());
                _items.Clear();
                return read;
            }
        }

        /// <summary>Takes what the pipeline writes; a closed reader refuses it, and the writer fails.</summary>
        internal void Add(T item)
        {
            if (!_open) throw new InvalidOperationException("The pipeline's output has been closed.");
            lock (_items) _items.Enqueue(item);
            EventHandler handler = DataReady;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }

    public class PipelineWriter
    {
        /// <summary>
        /// Close and Flush do nothing here, and there is no Write; in PowerShell, closing Input
        /// ends the pipeline's input.
        /// </summary>
        public void Close() { }
        public void Flush() { }
    }

    public enum PipelineState { NotStarted, Running, Stopping, Stopped, Completed, Failed }

    public class PipelineStateInfo
    {
        internal PipelineStateInfo(PipelineState state, Exception reason) { State = state; Reason = reason; }
        public PipelineState State { get; private set; }
        public Exception Reason { get; private set; }
    }

    public class PipelineStateEventArgs : EventArgs
    {
        internal PipelineStateEventArgs(PipelineStateInfo info) { PipelineStateInfo = info; }
        public PipelineStateInfo PipelineStateInfo { get; private set; }
    }

    public class Pipeline : IDisposable
    {
        private readonly bool _nested;
        private readonly ManualResetEvent _done = new ManualResetEvent(false);
        internal string Id;

        internal Pipeline(Runspace runspace, bool nested)
        {
            Runspace = runspace;
            _nested = nested;
            Commands = new CommandCollection();
            Input = new PipelineWriter();
            Output = new PipelineReader<PSObject>();
            Error = new PipelineReader<object>();
            PipelineStateInfo = new PipelineStateInfo(PipelineState.NotStarted, null);
        }

        public Runspace Runspace { get; private set; }
        public CommandCollection Commands { get; private set; }
        public PipelineWriter Input { get; private set; }
        public PipelineReader<PSObject> Output { get; private set; }
        public PipelineReader<object> Error { get; private set; }
        public PipelineStateInfo PipelineStateInfo { get; private set; }
        public bool SetPipelineSessionState { get; set; }
        public event EventHandler<PipelineStateEventArgs> StateChanged;

        public void InvokeAsync()
        {
            Runspace.engine.Invoke(this, _nested);
        }

        public Collection<PSObject> Invoke()
        {
            InvokeAsync();
            _done.WaitOne();
            if (PipelineStateInfo.State == PipelineState.Failed) throw PipelineStateInfo.Reason;
            return Output.NonBlockingRead();
        }

        public void StopAsync()
        {
            if (Id != null && !_done.WaitOne(0)) Runspace.engine.Stop(this);
        }

        internal void SetState(PipelineState state, Exception reason)
        {
            PipelineStateInfo = new PipelineStateInfo(state, reason);
            EventHandler<PipelineStateEventArgs> handler = StateChanged;
            if (handler != null) handler(this, new PipelineStateEventArgs(PipelineStateInfo));
            if (state == PipelineState.Completed || state == PipelineState.Failed || state == PipelineState.Stopped) _done.Set();
        }

        public void Dispose() { }
    }
}
