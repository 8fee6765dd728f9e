/*
 * Debugger variant that launches scripts through the console host cscript.exe.
 */
using Debugger.Interfaces;

namespace Debugger.ScriptingEx
{
    public class CScriptDebugger : ActiveDebugger
    {
        public CScriptDebugger(IDebuggerHost host) : base(host)
        {
            ScriptHostPath = "cscript.exe";
        }
    }
}
