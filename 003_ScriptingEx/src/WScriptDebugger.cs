/*
 * Debugger variant that launches scripts through the windowed host wscript.exe.
 */
using Debugger.Interfaces;

namespace Debugger.ScriptingEx
{
    public class WScriptDebugger : ActiveDebugger
    {
        public WScriptDebugger(IDebuggerHost host) : base(host)
        {
            ScriptHostPath = "wscript.exe";
        }
    }
}
