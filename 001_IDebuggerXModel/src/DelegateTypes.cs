/*
 * Declares the delegate signatures used by IDebugger's events, plus two enums: BreakpointReason,
 * which IBreakPointInfo and IErrorInfo report, and DebugerCommand, a command set separate from
 * BarCommand.
 */
using Debugger.Common;

namespace Debugger.Common
{
    public delegate void BreakPointPositionChangedEventHandler(object sender, int oldBreakpointLocation, int newBreakpointLocation);

    public delegate void BreakpointAddedEventHandler(object sender, IBreakpointLocation breakpointInfo);
    public delegate void BreakpointHitEventHandler(object sender, IBreakPointInfo breakpointInfo);
    public enum BreakpointReason
    {
        BreakpointReached,
        StepInto,
        StepOver,
        UserPause,
        Exception,
        /// <summary>
        /// Error has the same value as Exception, so the two cannot be told apart at run time.
        /// </summary>
        Error = Exception,
    }

    public delegate void BreakpointRemovedEventHandler(object sender, IBreakpointLocation breakpointInfo);
    /// <summary>
    /// Here Active comes last, so names shared with BarCommand have different values: StepInto is 1
    /// here but 2 in BarCommand, and casting between the enums mismatches.
    /// </summary>
    public enum DebugerCommand
    {
        ActiveDebugger,
        StepInto,
        StepOut,
        StepOver,
        Continue,
        StopDebugging,
        Active,
    }

    public delegate void DebuggerStateChangedEventHandler(object sender, DebuggerStateChangedEventArgs e);
    public delegate void ErrorRaisedEventHandler(object sender, IErrorInfo errorInfo);
    /// <summary>
    /// The source comes back through the out parameter; with several subscribers, only the value
    /// assigned by the last one to run remains.
    /// </summary>
    public delegate void GetSourceEventHandler(IDebugger sender, out string source);


}
