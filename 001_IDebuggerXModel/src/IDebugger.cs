/*
 * The contract a host uses to drive a debugger. The host sends BarCommand values through
 * ProcessCommand, manages breakpoints by line, sets SourceFile and Arguments, and supplies an
 * ITracert. The debugger reports back through events, such as BreakpointHit, ErrorRaised and the
 * DebugStarting, DebugStarted and DebugEnded state events. It gets the source text through
 * GetSource, whose handler returns the text in an out parameter.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Debugger.Common
{
    public interface IDebugger
    {

        void ProcessCommand(BarCommand command);

        bool IsRunning();

        /// <summary>
        /// These three methods identify a breakpoint by line number, the same number
        /// IBreakpointLocation.LineNumber reports.
        /// </summary>
        void ToggleBreakpoint(int line);
        void AddBreakpoint(int line);
        void RemoveBreakpoint(int line);


        string SourceFile
        {
            get; set;
        }

        string Arguments
        {
            get;
            set;
        }
        ITracert Tracert
        {
            get;
            set;
        }

        event GetSourceEventHandler GetSource;

        event EventHandler SetBreakpointOnStartup;

        event SetBreakPointEventHandler SetBreakPoint;

        event BreakPointPositionChangedEventHandler BreakPointPositionChanged;

        event SetCurrentStatementSpanIndicatorEventHandler SetCurrentStatementSpanIndicator;

        event SetMouseCursorEventHandler SetMouseCursor;        
        
        event BreakpointHitEventHandler BreakpointHit;

        event ErrorRaisedEventHandler ErrorRaised;

        event ResumeFromBreakpointEventHandler ResumeFromBreakpoint;                

        event WriteToOutPutEventHandler WriteToOutPut;

        event WriteToOutPutEventHandler WriteErrorLineToOutPut;

        event DebuggerStateChangedEventHandler DebugStarted;

        event DebuggerStateChangedEventHandler DebugEnded;

        event DebuggerStateChangedEventHandler DebugStarting;

        event BreakpointAddedEventHandler BreakpointAdded;

        event BreakpointRemovedEventHandler BreakpointRemoved;


        List<IBreakpointLocation> GetBreakpoints();
    }
}
