/*
 * Signature of IDebugger.SetBreakPoint, passing the affected line number.
 */
namespace Debugger.Common
{
    public delegate void SetBreakPointEventHandler(object sender, int line);

}
