using Debugger.Interfaces.BreakPoints;

namespace Debugger.ScriptingEx.Events
{
	/// <summary>
	/// Summary description for BreakPoinHitEventArgs.
	/// </summary>
	public class BreakPoinHitEventArgs
	{
		/// <summary>
		/// 
		/// </summary>
		public readonly ActiveDebugger Debugger;

		/// <summary>
		/// 
		/// </summary>
		public readonly Debugger.ScriptingEx.Helpers.BreakPoints.BreakPointInfo BreakPoint;

		/// <summary>
		/// 
		/// </summary>
		/// <param name="Debugger"></param>
		/// <param name="breakPoint"></param>
		public BreakPoinHitEventArgs(ActiveDebugger Debugger,Debugger.ScriptingEx.Helpers.BreakPoints.BreakPointInfo breakPoint)
		{
			// Both values are stored as given. This class does not derive from EventArgs.
			this.Debugger=Debugger;
			this.BreakPoint=breakPoint;
		}
	}
}
