/*
 * Debugs a VBScript by running it in a separate script host process with active debugging on,
 * taking the engine's break callbacks through the Process Debug Manager COM interfaces. Each
 * StartDebugger overload hands its input to a DebugThread, whose event runs OnDebugThread on a new
 * thread. That method advises a sink on a MachineDebugManager, splits the source into SrcCode,
 * launches the host, blocks until it exits, then unadvises and raises OnDebugFinished. Meanwhile
 * onHandleBreakPoint finds the debug document, pushes the managed breakpoints to the engine once
 * per run and publishes each pause as BreakInfo, whose resume and abort events come back out as
 * OnDebugResumed and OnDebugAborted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

using ActiveScriptLibLib;

using Debugger.Common;
using Debugger.Interfaces;
using Debugger.ScriptingEx.BreakPoints;
using Debugger.ScriptingEx.Events;
using Debugger.ScriptingEx.Helpers.BreakPoints;
using Debugger.ScriptingEx.Helpers.CodeContext;
using Debugger.ScriptingEx.Threading;
using Debugger.Interfaces.BreakPoints;
using BreakPointsManager = Debugger.ScriptingEx.BreakPoints.BreakPointsManager;


namespace Debugger.ScriptingEx
{
    public partial class ActiveDebugger : IApplicationDebugger, IDebugSessionProvider
    {
        #region Constructor and variables

        #region Variables
        public readonly IDebuggerHost Host;

        /// <summary>
        /// Set by Fire_OnDebugStarting and cleared when OnDebugThread ends, whether normally or
        /// through an exception.
        /// </summary>
        private bool _Running;

        /// <summary>
        /// Script host process of the current run; StopDebugger kills it, and ShellWScript disposes
        /// it once it exits.
        /// </summary>
        private Process _wsProcess;

        private string _sScriptFile = "";
        private MachineDebugManagerEvents_SinkHeper _MdmSink;
        private MachineDebugManager _Mdm;
        private IConnectionPoint _MdmCP;
        /// <summary>
        /// Cookie returned by Advise, which ReleaseMdm passes back to Unadvise.
        /// </summary>
        private int _MdmSinkCookie;
        private readonly Tracer _Trace = new Tracer();
        private string _sScriptHostPath = "";

        /// <summary>
        /// Line table of the current run's source, rebuilt by OnDebugThread; breakpoint line
        /// numbers index into its Lines to get document offsets.
        /// </summary>
        internal SourceCodeHelper SrcCode;
        /// <summary>
        /// Passed to SourceCodeHelper and to the sink when a run starts; when false, SetBreakPoints
        /// pushes no breakpoints and OnDebugStarted is not raised.
        /// </summary>
        private bool _DebuggerActive;
        /// <summary>
        /// The engine's document for the running script, taken from the first stack frame that has
        /// one at the first break of a run and reset to null when the run ends; the breakpoint
        /// calls need it to map source positions to code contexts.
        /// </summary>
        private IDebugDocument _debugDoc;

        /// <summary>
        /// HRESULT returned to COM callers by the unimplemented CreateInstanceAtDebugger.
        /// </summary>
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        #endregion

        #region Constructors and initialization

        public ActiveDebugger(IDebuggerHost Host)
        {
            this.Host = Host;
        }

        #endregion
        #endregion

        #region Public Properties
        /// <summary>
        /// Read when each run starts and again by SetBreakPoints at the first break.
        /// </summary>
        public bool DebuggerActive
        {
            get { return _DebuggerActive; }
            set { _DebuggerActive = value; }
        }

        public bool IsRunning
        {
            get { return _Running; }
        }

        public Tracer Trace
        {
            get { return _Trace; }
        }

        #region ScriptHostPath
        /// <summary>
        /// Executable launched for each run; the derived debuggers set it to a script host name.
        /// </summary>
        protected string ScriptHostPath
        {
            get { return _sScriptHostPath; }
            set { _sScriptHostPath = value; }
        }
        #endregion
        #endregion

        #region Events
        #region OnDebugStarting

        public event DebuggerStateChangedEventHandler OnDebugStarting;

        /// <summary>
        /// Public, unlike the other event raisers, and the only place where _Running becomes true.
        /// </summary>
        public void Fire_OnDebugStarting()
        {
            _Running = true;
            if (OnDebugStarting != null)
            {
                OnDebugStarting(this, new DebuggerStateChangedEventArgs());
            }
        }
        #endregion
        #region OnDebugStarted

        public event DebuggerStateChangedEventHandler OnDebugStarted;

        private void Fire_OnDebugStarted()
        {
            if (OnDebugStarted != null)
            {
                OnDebugStarted(this, new DebuggerStateChangedEventArgs());
            }
        }
        #endregion
        #region OnDebugFinished

        public event DebuggerStateChangedEventHandler OnDebugFinished;

        /// <summary>
        /// Handlers run before _Running is cleared and before BreakInfo is dropped, so they can
        /// still read the last pause.
        /// </summary>
        private void Fire_OnDebugFinished()
        {
            if (OnDebugFinished != null)
            {
                OnDebugFinished(this, new DebuggerStateChangedEventArgs());
            }
            _Running = false;
            SetBreakInfo(null);
        }
        #endregion
        #region OnDebugResumed

        public event DebuggerResumeFromBreakpointEventHandler OnDebugResumed;

        private void Fire_OnDebugResumed(BreakPointInfo BreakInfo)
        {
            if (OnDebugResumed != null)
            {
                OnDebugResumed(this, BreakInfo);
            }
        }
        #endregion
        #region OnDebugAborted

        public event DebuggerStateChangedEventHandler OnDebugAborted;

        private void Fire_OnDebugAborted()
        {
            if (OnDebugAborted != null)
            {
                OnDebugAborted(this, new DebuggerStateChangedEventArgs());
            }
        }
        #endregion
        #region OnBreakPointHit

        public event BreakPoinHitEventHandler OnBreakPointHit;

        private void Fire_OnBreakPointHit() {
            if (OnBreakPointHit != null) {
                OnBreakPointHit.Invoke(this, new BreakPoinHitEventArgs(this, BreakInfo));
            }
        }

        #endregion
        #region On Error

        public event BreakPoinHitEventHandler OnScriptError;

        private void Fire_OnScriptError()
        {
            if (OnScriptError != null) {
                OnScriptError(this, new BreakPoinHitEventArgs(this, ErrorInfo));
            }
        }
        #endregion
        #region On Standard Output

        public event StdOutOutputEventHandler OnStdOutput;

        private void Fire_OnStdOutput(string data) {
            if (OnStdOutput != null) {
                OnStdOutput(this, new StdOutOutputEventArgs(this, data));
            }
        }
        #endregion
        #endregion

        #region Public Methods
        /// <summary>
        /// The overloads differ only in which StartDebuggingInfo they build; each returns at once
        /// while the run continues on its own thread, with progress reported through the events.
        /// </summary>
        public void StartDebugger(string Code, string FunctionName)
        {
            DebugThread dt = new DebugThread(Code,FunctionName);
            dt.OnDebugThread += new DebbuggingThreadDeployedEventHandler(OnDebugThread);
            dt.StartThread();
        }

        public void StartDebugger(string sourceFile)
        {
            DebugThread dt = new DebugThread(sourceFile);
            dt.OnDebugThread += new DebbuggingThreadDeployedEventHandler(OnDebugThread);
            dt.StartThread();
        }

        public void StartDebugger(string Code, string FunctionName, string Arguments)
        {
            DebugThread dt = new DebugThread(Code, FunctionName, Arguments);
            dt.OnDebugThread += new DebbuggingThreadDeployedEventHandler(OnDebugThread);
            dt.StartThread();
        }

        /// <summary>
        /// The isFile flag selects the constructor that reads the source from sourceFile, and that
        /// file is what the host runs.
        /// </summary>
        public void StartDebugger(string sourceFile, string Arguments, bool isFile)
        {
            DebugThread dt = new DebugThread(sourceFile, Arguments, isFile);
            dt.OnDebugThread += new DebbuggingThreadDeployedEventHandler(OnDebugThread);
            dt.StartThread();
        }

        /// <summary>
        /// Both steps swallow exceptions, so this can be called before any run has started or after
        /// the host has exited; the debugger is disconnected through the sink's Pda before the host
        /// process is killed.
        /// </summary>
        public void StopDebugger() {
            try {
                _MdmSink.Pda.DisconnectDebugger();
            }
            catch {
                // do nothing! :O
            }

            try {
                _wsProcess.Kill();
            }
            catch {
                // do nothing! :O
            }

        }
        #endregion

        #region Private Methods

        #region  Script Debugger Methods
        /// <summary>
        /// Runs on the DebugThread's thread and blocks there for the whole script run.
        /// </summary>
        private void OnDebugThread(object sender, DebbuggingThreadDeployedEventArgs e)
        {
            try {
                // Advising before the host is launched lets the sink receive events for the
                // process about to start.
                SetupMdm();
                // Rebuilt for each run so that breakpoint offsets match the source being run;
                // DebuggerActive decides whether the option explicit scan is done.
                SrcCode = new SourceCodeHelper(e.DebuggingInfo.SrcCode, DebuggerActive);
                // Reset so that the first break of this run pushes the breakpoints again.
                _BreakPointsSet = false;
                ShellWScript(e);
                // Reached only after the host exits, because ShellWScript waits for it.
                ReleaseMdm();
                Fire_OnDebugFinished();
            }
            catch {
                // ReleaseMdm sets _MdmCP to null, so unadvising is skipped when it already ran or
                // no connection point was obtained.
                if (_MdmCP != null) ReleaseMdm();
                Fire_OnDebugAborted();
                _Running = false;
                SetBreakInfo(null);
            }
            finally {
                // Cleared on every outcome so that the next run looks up its own document.
                _debugDoc = null;
            }
        }

        /// <summary>
        /// Connects an event sink to a new MachineDebugManager through its connection point; the
        /// sink receives this debugger and the DebuggerActive flag as it is at this moment.
        /// </summary>
        private void SetupMdm()
        {
            _Mdm = new MachineDebugManager();
            IConnectionPointContainer cpc = _Mdm as IConnectionPointContainer;
            // Interface id of the connection point to advise, used as given.
            Guid ConnPoint = new Guid("51973C2e-CB0C-11d0-B5C9-00A0244A0E7A");
            cpc.FindConnectionPoint(ref ConnPoint, out _MdmCP);
            _MdmSink = new MachineDebugManagerEvents_SinkHeper(_DebuggerActive, this);
            _MdmCP.Advise(_MdmSink, out _MdmSinkCookie);
        }

        private void ReleaseMdm()
        {
            _MdmCP.Unadvise(_MdmSinkCookie);
            _MdmCP = null;
        }

        /// <summary>
        /// When the run has no file name, the source is written to a temp file, which the finally
        /// block deletes even if the host fails to start.
        /// </summary>
        private void ShellWScript(DebbuggingThreadDeployedEventArgs e)
        {
            bool bDeleteFile = false;
            if (string.IsNullOrEmpty(e.DebuggingInfo.FileName))
            {
                _sScriptFile = Path.GetTempFileName();
                using (StreamWriter sw = new StreamWriter(_sScriptFile))
                {
                    sw.Write(e.DebuggingInfo.SrcCode);
                }
                bDeleteFile = true;
            }
            else
            {
                _sScriptFile = e.DebuggingInfo.FileName;
            }

            try {
                _wsProcess = new Process();
                // /D turns on the script host's active debugging and /E:vbs forces the VBScript
                // engine whatever the file extension, which matters for the temp file; the path is
                // quoted so that spaces survive.
                _wsProcess.StartInfo.Arguments = "/D /E:vbs \"" + _sScriptFile + "\"";
                if (e.DebuggingInfo.Arguments != null)
                {
                    // Extra arguments go after the script path, where the host passes them to the
                    // script.
                    _wsProcess.StartInfo.Arguments = _wsProcess.StartInfo.Arguments + " " + e.DebuggingInfo.Arguments;
                }
                _wsProcess.StartInfo.FileName = _sScriptHostPath;
                _wsProcess.StartInfo.Verb = "open";
                // Redirecting the streams requires UseShellExecute to be false; the host's
                // standard output lines are raised through OnStdOutput.
                _wsProcess.StartInfo.UseShellExecute = false;
                _wsProcess.StartInfo.RedirectStandardInput = true;
                _wsProcess.StartInfo.RedirectStandardOutput = true;
                _wsProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                _wsProcess.StartInfo.CreateNoWindow = true;
                _wsProcess.StartInfo.ErrorDialog = false;
                _wsProcess.OutputDataReceived += _wsProcess_OutputDataReceived;
                _wsProcess.Start();
                // Asynchronous reading must start after Start, and it keeps the output pipe
                // drained while WaitForExit blocks.
                _wsProcess.BeginOutputReadLine();
                _wsProcess.StandardInput.Write("\r\n");
                // Blocks this thread until the script ends or StopDebugger kills the host.
                _wsProcess.WaitForExit();
            }
            finally {
                _wsProcess.Dispose();
                if (bDeleteFile)
                {
                    File.Delete(_sScriptFile);
                }
            }
        }

        /// <summary>
        /// Called for each output line on a thread other than the debug thread; Data is null once
        /// the stream closes, and that null is forwarded too.
        /// </summary>
        void _wsProcess_OutputDataReceived(object sender, DataReceivedEventArgs e) {
            Fire_OnStdOutput(e.Data);
        }
        #endregion

        #region Applicaitons Debugger Methods
        /// <summary>
        /// This callback, like onDebugOutput, onClose and onDebuggerEvent, only writes a trace
        /// line.
        /// </summary>
        public void QueryAlive()
        {
            System.Diagnostics.Trace.WriteLine("QueryAlive");
        }

        /// <summary>
        /// Fails with E_NOTIMPL, so callers asking to create objects in this process get a
        /// not-implemented HRESULT.
        /// </summary>
        public void CreateInstanceAtDebugger(ref Guid rclsid, object pUnkOuter, uint dwClsContext, ref Guid riid, out object ppvObject)
        {
            System.Diagnostics.Trace.WriteLine("CreateInstanceAtDebugger");
            throw new COMException(null, E_NOTIMPL);
        }

        public void onDebugOutput(string pstr)
        {
            System.Diagnostics.Trace.WriteLine("onDebugOutput");
        }
        #region onHandleBreakPoint
        public void onHandleBreakPoint(IRemoteDebugApplicationThread prpt, BREAKREASON br, IActiveScriptErrorDebug pError)
        {
            // The document is looked up only at the first break of a run: frames are fetched one
            // at a time until one yields a document or the enumerator returns fewer than one
            // frame.
            if (_debugDoc == null)
            {
                uint actual = 0;
                IEnumDebugStackFrames pees;
                prpt.EnumStackFrames(out pees);
                do
                {
                    DebugStackFrameDescriptor[] dsfd = new DebugStackFrameDescriptor[1];
                    pees.Next(1, out dsfd[0], out actual);
                    if (actual == 1)
                    {
                        IDebugCodeContext pdcc;
                        dsfd[0].pdsf.GetCodeContext(out pdcc);
                        IDebugDocumentContext documentContext;
                        pdcc.GetDocumentContext(out documentContext);
                        documentContext.GetDocument(out _debugDoc);
                    }
                } while (actual == 1 && _debugDoc == null);
            }

            // Step, breakpoint and halt breaks become BreakInfo, errors use the same slot through
            // SetErrorInfo, and any other reason is ignored here.
            switch (br)
            {
                case BREAKREASON.BREAKREASON_STEP:
                case BREAKREASON.BREAKREASON_BREAKPOINT:
                case BREAKREASON.BREAKREASON_DEBUGGER_HALT:
                    // Breakpoints go to the engine here, after the document is known, because
                    // SetBreakPoint needs _debugDoc to resolve positions.
                    SetBreakPoints();
                    SetBreakInfo(new BreakPointInfo(prpt, pError));
                    Fire_OnBreakPointHit();
                    break;

                case BREAKREASON.BREAKREASON_ERROR:
                    // Error info replaces any pending BreakInfo, since both share _BreakInfo.
                    SetErrorInfo(new BreakPointInfo(prpt, pError));
                    Fire_OnScriptError();
                    break;
                
            }
        }
        #endregion
        public void onClose()
        {
            System.Diagnostics.Trace.WriteLine("onClose");
        }

        public void onDebuggerEvent(ref Guid riid, object punk)
        {
            System.Diagnostics.Trace.WriteLine("onDebuggerEvent");
        }
        #endregion
        #region Advanced Members
        #region Code Action
        public BreakPointsManager BreakPointsManager
        {
            get { return _breakPointsManager; }
        }

        private BreakPointsManager _breakPointsManager = new BreakPointsManager();

        /// <summary>
        /// Called on every step, breakpoint or halt, but does its work only once per run.
        /// </summary>
        private void SetBreakPoints()
        {
            if (_BreakPointsSet) { return; }

            // Marked before the DebuggerActive test, so an inactive run also skips this method on
            // later breaks.
            _BreakPointsSet = true;

            if (!DebuggerActive) return;

            // Raised at the first break of an active run, not when the host starts.
            Fire_OnDebugStarted();
            
            // The collection is copied into an array, and the loop walks the copy.
            IBreakPoint[] bps = new IBreakPoint[BreakPointsManager.BreakPoints.Count];
            BreakPointsManager.BreakPoints.CopyTo(bps);
            for (int i = 0; i < bps.Length; i ++)
            {
                SetBreakPoint(bps[i]);
            }
            // Subscribed once per debugger instance and never removed, so breakpoints that are
            // added, removed or toggled afterwards are pushed to the engine as they change.
            if (!_BreakPointEventsAdded)
            {
                _BreakPointEventsAdded = true;
                BreakPointsManager.BreakPoints.BreakPointAdded += BreakPoints_BreakPointAdded;
                BreakPointsManager.BreakPoints.BreakPointRemoved += BreakPoints_BreakPointRemoved;
                BreakPointsManager.BreakPoints.BreakPointChanged += BreakPoints_BreakPointChanged;
            }
        }

        /// <summary>
        /// LineNumber is used as a zero-based index into SrcCode.Lines; that line's offset and
        /// length select a document context, and the first code context found there receives the
        /// breakpoint. For example, index 2 of "a", "bb", "ccc" with "\r\n" gives offset 7 and
        /// length 3. Any failure, such as an index out of range or no code context, is swallowed.
        /// </summary>
        private void SetBreakPoint(IBreakPoint breakPoint) {
            try {
                int nLine = breakPoint.LineNumber;

                var docText = _debugDoc as IDebugDocumentText;
                // Nothing is done while the document is still unknown.
                if (docText != null) {
                    IDebugDocumentContext context;
                    docText.GetContextOfPosition(SrcCode.Lines[nLine].Offset, SrcCode.Lines[nLine].Length, out context);

                    IEnumDebugCodeContexts pescc;
                    context.EnumCodeContexts(out pescc);
                    uint dwFetched = 0;
                    IDebugCodeContext[] pdcc = new IDebugCodeContext[1];
                    pescc.Next(1, out pdcc[0], out dwFetched);
                    pdcc[0].SetBreakPoint(BREAKPOINT_STATE.BREAKPOINT_ENABLED);
                    CodeContextInfo info = new CodeContextInfo(pdcc[0]);
                    // The engine may bind the breakpoint to a different line, so the breakpoint's
                    // LineNumber is moved to the line the code context reports.
                    if (breakPoint.LineNumber != (int)info.Line)
                    {
                        breakPoint.LineNumber = (int)info.Line;
                    }
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Uses the same lookup as SetBreakPoint but leaves the engine's breakpoint present and
        /// disabled; failures, including having no document yet, are swallowed.
        /// </summary>
        private void DisableBreakPoint(IBreakPoint breakPoint)
        {
            try
            {
                int nLine = breakPoint.LineNumber;

                var docText = _debugDoc as IDebugDocumentText;
                IDebugDocumentContext context;
                docText.GetContextOfPosition(SrcCode.Lines[nLine].Offset, SrcCode.Lines[nLine].Length, out context);

                IEnumDebugCodeContexts pescc;
                context.EnumCodeContexts(out pescc);
                uint dwFetched = 0;
                IDebugCodeContext[] pdcc = new IDebugCodeContext[1];
                pescc.Next(1, out pdcc[0], out dwFetched);
                pdcc[0].SetBreakPoint(BREAKPOINT_STATE.BREAKPOINT_DISABLED);
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Uses the same lookup and marks the engine's breakpoint deleted, taking the line from the
        /// breakpoint as it is at removal.
        /// </summary>
        private void RemoveBreakPoint(IBreakPoint breakPoint) 
        {
            try
            {
                int nLine = breakPoint.LineNumber;

                var docText = _debugDoc as IDebugDocumentText;
                if (docText != null) {
                    IDebugDocumentContext context;
                    docText.GetContextOfPosition(SrcCode.Lines[nLine].Offset, SrcCode.Lines[nLine].Length, out context);

                    IEnumDebugCodeContexts pescc;
                    context.EnumCodeContexts(out pescc);
                    uint dwFetched = 0;
                    IDebugCodeContext[] pdcc = new IDebugCodeContext[1];
                    pescc.Next(1, out pdcc[0], out dwFetched);
                    pdcc[0].SetBreakPoint(BREAKPOINT_STATE.BREAKPOINT_DELETED);
                }
            }
            catch 
            {
            }
        }

        /// <summary>
        /// The current pause; null until a break is handled and again after a run ends.
        /// </summary>
        public BreakPointInfo BreakInfo
        {
            get { return _BreakInfo; }
        }

        /// <summary>
        /// Moves the Resumed and Aborted subscriptions from the old info to the new one, so only
        /// the current pause forwards events; passing null just detaches them.
        /// </summary>
        private void SetBreakInfo(BreakPointInfo value)
        {
            if (_BreakInfo != null)
            {
                _BreakInfo.Resumed -= _BreakInfo_Resumed;
                _BreakInfo.Aborted -= _BreakInfo_Aborted;
            }
            _BreakInfo = value;
            if (_BreakInfo != null)
            {
                _BreakInfo.Resumed += _BreakInfo_Resumed;
                _BreakInfo.Aborted += _BreakInfo_Aborted;
            }
        }

        /// <summary>
        /// Returns the same object as BreakInfo, because an error pause is stored in the same slot.
        /// </summary>
        public BreakPointInfo ErrorInfo
        {
            get { return BreakInfo; }
        }

        private void SetErrorInfo(BreakPointInfo value)
        {
            SetBreakInfo(value);
        }
        #endregion
        #region Events
        private void BreakPoints_BreakPointAdded(object sender, BreakPointCollectionChangedEventArgs e)
        {
            SetBreakPoint(e.BreakPoint);
        }

        private void BreakPoints_BreakPointRemoved(object sender, BreakPointCollectionChangedEventArgs e)
        {
            RemoveBreakPoint(e.BreakPoint);
        }

        /// <summary>
        /// A change to an enabled breakpoint re-runs SetBreakPoint, which enables it again and may
        /// correct its line; a disabled breakpoint is disabled in the engine.
        /// </summary>
        private void BreakPoints_BreakPointChanged(object sender, BreakPointCollectionChangedEventArgs e)
        {
            if (e.BreakPoint.Enabled)
            {
                SetBreakPoint(e.BreakPoint);
            }
            else
            {
                DisableBreakPoint(e.BreakPoint);
            }
        }

        /// <summary>
        /// The sender is the BreakPointInfo that raised Resumed, and it is passed on as the resumed
        /// break.
        /// </summary>
        private void _BreakInfo_Resumed(object sender, EventArgs e)
        {
            Fire_OnDebugResumed(sender as BreakPointInfo);
        }

        private void _BreakInfo_Aborted(object sender, EventArgs e)
        {
            Fire_OnDebugAborted();
        }
        #endregion

        #region Member Variables
        /// <summary>
        /// Reset for each run in OnDebugThread and set by the first SetBreakPoints call.
        /// </summary>
        private bool _BreakPointsSet;
        /// <summary>
        /// Kept for the life of the instance so that collection handlers are attached only once.
        /// </summary>
        private bool _BreakPointEventsAdded;

        private BreakPointInfo _BreakInfo;
        #endregion
        #endregion
        #endregion



        /// <summary>
        /// Attaches this object as the debugger of the given remote application, which then sends
        /// it break and other IApplicationDebugger callbacks.
        /// </summary>
        public void StartDebugSession(IRemoteDebugApplication pda)
        {
            pda.ConnectDebugger(this);
        }
    }
}
