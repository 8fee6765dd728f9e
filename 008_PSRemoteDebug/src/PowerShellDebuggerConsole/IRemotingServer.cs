/*
 * Declares the calls a debugger console exposes to remote debugging clients. Most members take the
 * calling client as their first argument, so one implementer can serve several clients and tell
 * which one sent a query or a report. Clients ask for a file name and source text, and report
 * debugger state changes, breakpoint hits and edits, errors and output.
 */
using Debugger.Common;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
namespace PowerShellDebuggerConsole
{
    public interface IRemotingServer
    {
        String RMServerID
        {
            get;
        }

        String RMGetFileName(IRemotingClient sender);
        String RMGetSource(IRemotingClient sender);
        void RMClientStarted(IRemotingClient sender);
        void RMDebugStarted(IRemotingClient sender, DebuggerStateChangedEventArgs e);
        void RMDebugStarting(IRemotingClient sender, DebuggerStateChangedEventArgs e);
        void RMDebugEnded(IRemotingClient sender, DebuggerStateChangedEventArgs e);
        void RMBreakpointHit(IRemotingClient sender, IBreakPointInfo breakpointInfo);
        void RMErrorRaised(IRemotingClient sender, IErrorInfo errorInfo);
        void RMBreakpointRemoved(IRemotingClient sender, IBreakpointLocation breakpointInfo);
        void RMBreakpointAdded(IRemotingClient sender, IBreakpointLocation breakpointInfo);
        /// <summary>
        /// Output arrives as a list of untyped objects, leaving formatting to the implementer.
        /// </summary>
        void RMWriteToOutPut(IRemotingClient sender, System.Collections.Generic.List<Object> data);
        void RMWriteErrorLineToOutPut(IRemotingClient remoteDebuggerClient, List<object> datas);
        void RMResumeFromBreakpoint(IRemotingClient sender, IBreakPointInfo breakpointInfo);
        void RMSetMouseCursor(IRemotingClient sender, Cursor cursor);
        void RMSetCurrentStatementSpanIndicator(IRemotingClient sender, int line);
        void RMSetBreakpointOnStartup(IRemotingClient sender, EventArgs e);
        void RMSetBreakPoint(IRemotingClient sender, Int32 line);
        /// <summary>
        /// Both old and new line numbers are passed so the implementer can move the existing
        /// breakpoint.
        /// </summary>
        void RMBreakPointPositionChanged(IRemotingClient sender, Int32 oldBreakpointLocation, Int32 newBreakpointLocation);
        /// <summary>
        /// Takes no sender, unlike the other calls.
        /// </summary>
        void RMPing();
    }
}
