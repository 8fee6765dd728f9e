using Debugger.ScriptingEx.BreakPoints;

namespace Debugger.ScriptingEx.Events
{
	/// <summary>
	/// Summary description for ScriptParseErrorEventArgs.
	/// </summary>
	public class ScriptParseErrorEventArgs
	{
		/// <summary>
		/// 
		/// </summary>
		public readonly ActiveDebugger Debugger;

		/// <summary>
		/// 
		/// </summary>
		public readonly ScriptErrorInfo ErrorInfo;

		/// <summary>
		/// 
		/// </summary>
		/// <param name="Debugger"></param>
		/// <param name="errorInfo"></param>
		public ScriptParseErrorEventArgs(ActiveDebugger Debugger,ScriptErrorInfo errorInfo)
		{
			// Holds the debugger that parsed the script together with the error details read from
			// the engine.
			this.Debugger=Debugger;
			this.ErrorInfo=errorInfo;
		}
	}
}
