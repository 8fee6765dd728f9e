/*
 * Signature of IDebugger.ResumeFromBreakpoint, passing the IBreakPointInfo of the stop.
 */
namespace Debugger.Common
{
    public delegate void ResumeFromBreakpointEventHandler(object sender, IBreakPointInfo breakpointInfo);
}
