using System;

namespace Debugger.Interfaces.BreakPoints {
	/// <summary>
	/// Breakpoints must implement this interface for communication with site.
	/// </summary>
	public interface IBreakPoint {
		/// <summary>
		/// Specifies the line number where the breakpoint occurs.
		/// </summary>
		int LineNumber {
			// BreakPointsCollection uses LineNumber as its key when adding, finding and removing
			// entries.
			get;
			set;
		}

		/// <summary>
		/// Specifies the activity of the breakpoint.
		/// </summary>
		bool Enabled {
			get;
			set;
		}

		/// <summary>
		/// Used to store our datafor later use.
		/// </summary>
		object Tag {
			get;
			set;
		}

		/// <summary>
		/// Triggered when the position of the breakpoint (LineNumber) or its activity is changed.
		/// </summary>
		event EventHandler Changed;
	}
}
