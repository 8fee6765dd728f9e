/*
 * Signature of IDebugger.SetCurrentStatementSpanIndicator, passing a single line number.
 */
namespace Debugger.Common
{
    public delegate void SetCurrentStatementSpanIndicatorEventHandler(object sender, int line);
}
