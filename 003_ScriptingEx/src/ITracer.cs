namespace Debugger.ScriptingEx
{
	/// <summary>
	/// Trace output of the script debugger.
	/// </summary>
	public interface ITracer
	{
		/// <summary>
		/// Write leaves the line open; WriteLine ends it.
		/// </summary>
		void Write(string text);

		void WriteLine(string text);

		/// <summary>
		/// The error variants carry error text, kept apart from normal trace output.
		/// </summary>
		void WriteError(string text);

		void WriteErrorLine(string text);
	}
}
