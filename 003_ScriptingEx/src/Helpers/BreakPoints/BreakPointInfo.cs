/*
 * Represents one paused script thread, built on StackFrames, together with the error that caused
 * the pause, if any. Eval and Execute run expressions in the current stack frame. Each resume
 * method first raises Resumed or Aborted for ActiveDebugger and then asks the remote application
 * to continue the thread with the chosen action.
 */
using System;

using ActiveScriptLibLib;

using Debugger.ScriptingEx.BreakPoints;
using Debugger.ScriptingEx.Helpers.CodeContext;

namespace Debugger.ScriptingEx.Helpers.BreakPoints
{
    /// <summary>
    /// Signature for handlers that are told which BreakPointInfo was resumed.
    /// </summary>
    public delegate void DebuggerResumeFromBreakpointEventHandler(object sender, BreakPointInfo e);

    public partial class BreakPointInfo : StackFrames
    {
        #region Variables
        protected readonly IActiveScriptErrorDebug _Error;
        /// <summary>
        /// Created from _Error on the first read of ScriptErroInfo and then cached.
        /// </summary>
        protected ScriptErrorInfo _ScriptErroInfo;
        #endregion

        public BreakPointInfo(IRemoteDebugApplicationThread debugAppThread, IActiveScriptErrorDebug pError) : base(debugAppThread)
        {
            _Error = pError;
        }

        #region Public Members
        /// <summary>
        /// Evaluated in the current stack frame's context, with the result returned as text.
        /// </summary>
        public string Eval(string expression)
        {
            return CurrentStackFrame.Evaluate.Eval(expression);
        }

        public bool Execute(string expression)
        {
            return CurrentStackFrame.Evaluate.Execute(expression);
        }

        public ScriptErrorInfo ScriptErroInfo
        {
            get
            {
                if (_ScriptErroInfo == null)
                {
                    _ScriptErroInfo = new ScriptErrorInfo(_Error);
                }
                return _ScriptErroInfo;
            }
        }

        /// <summary>
        /// The event is raised before the engine is told to continue, so listeners finish handling
        /// the resume before the thread runs on; every resume here skips the statement that raised
        /// an error.
        /// </summary>
        public void Resume()
        {
            FireEvent(Resumed);

            IRemoteDebugApplication rda;
            string sCookie;
            string name;
            _DebugAppThread.GetDescription(out name, out sCookie);
            _DebugAppThread.GetApplication(out rda);
            rda.ResumeFromBreakPoint(_DebugAppThread, BREAKRESUME_ACTION.BREAKRESUMEACTION_CONTINUE, ERRORRESUMEACTION.ERRORRESUMEACTION_SkipErrorStatement);
        }

        /// <summary>
        /// Same as Resume but with the step-into action; the other step methods differ only in
        /// their action.
        /// </summary>
        public void StepInto()
        {
            FireEvent(Resumed);

            IRemoteDebugApplication rda;

            _DebugAppThread.GetApplication(out rda);
            rda.ResumeFromBreakPoint(_DebugAppThread, BREAKRESUME_ACTION.BREAKRESUMEACTION_STEP_INTO, ERRORRESUMEACTION.ERRORRESUMEACTION_SkipErrorStatement);
        }

        public void StepOver()
        {
            FireEvent(Resumed);

            IRemoteDebugApplication rda;
            _DebugAppThread.GetApplication(out rda);
            rda.ResumeFromBreakPoint(_DebugAppThread, BREAKRESUME_ACTION.BREAKRESUMEACTION_STEP_OVER, ERRORRESUMEACTION.ERRORRESUMEACTION_SkipErrorStatement);
        }

        public void StepOut()
        {
            FireEvent(Resumed);

            IRemoteDebugApplication rda;
            _DebugAppThread.GetApplication(out rda);
            rda.ResumeFromBreakPoint(_DebugAppThread, BREAKRESUME_ACTION.BREAKRESUMEACTION_STEP_OUT, ERRORRESUMEACTION.ERRORRESUMEACTION_SkipErrorStatement);
        }

        /// <summary>
        /// Raises Aborted, then resumes the thread with the abort action.
        /// </summary>
        public void Abort()
        {
            FireEvent(Aborted);

            IRemoteDebugApplication app;
            _DebugAppThread.GetApplication(out app);
            IApplicationDebugger debugger;
            app.GetDebugger(out debugger);
            app.ResumeFromBreakPoint(_DebugAppThread, BREAKRESUME_ACTION.BREAKRESUMEACTION_ABORT, ERRORRESUMEACTION.ERRORRESUMEACTION_SkipErrorStatement);
        }
        #endregion

        #region Public Events
        /// <summary>
        /// ActiveDebugger subscribes to these events only on the current BreakInfo.
        /// </summary>
        internal event EventHandler Resumed;

        internal event EventHandler Aborted;
        #endregion

        #region Private Implementations
        /// <summary>
        /// Takes the event's delegate and, if any handlers are attached, invokes it with this
        /// object as the sender.
        /// </summary>
        protected void FireEvent(EventHandler Event)
        {
            if (Event != null)
            {
                Event(this, EventArgs.Empty);
            }
        }
        #endregion
    }
}
