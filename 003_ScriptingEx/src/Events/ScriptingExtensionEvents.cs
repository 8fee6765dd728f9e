/*
 * Delegate signatures for script parse errors, breakpoint or error hits, and lines of the script
 * host's standard output.
 */
namespace Debugger.ScriptingEx.Events
{
    public delegate void ScriptParseErrorEventHandler(object sender, ScriptParseErrorEventArgs e);

    public delegate void BreakPoinHitEventHandler (object sender, BreakPoinHitEventArgs e);

    public delegate void StdOutOutputEventHandler(object Sender, StdOutOutputEventArgs e);
}
