using System;

namespace Debugger.Interfaces {
	/// <summary>
	/// Implement this interface to make your site debuggable.
	/// </summary>
	public interface IDebuggerHost {
		/// <summary>
		/// Both members are get-only, so callers can only read them.
		/// </summary>
		string ApplicationName {
			get;
		}

		IntPtr MainWindow {
			get;
		}
	}
}
