using Debugger.ScriptingEx;

namespace Debugger.ScriptingEx.Events
{
	/// <summary>
	/// Event Arguments that hold information about the Standar output
	/// </summary>
	public class StdOutOutputEventArgs
	{
		/// <summary>
		/// Actual Output
		/// </summary>
		public readonly string Output;

		/// <summary>
		/// 
		/// </summary>
		public readonly ActiveDebugger Debugger;

		/// <summary>
		/// 
		/// </summary>
		/// <param name="debugger"></param>
		/// <param name="output"></param>
		public StdOutOutputEventArgs(ActiveDebugger debugger,string output)
		{
			// Output is stored as received, with no trimming or newline handling.
			this.Output=output;
			this.Debugger=debugger;
		}
	}
}
