using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ActiveScriptLibLib;

namespace Debugger.ScriptingEx
{
	/// <summary>
	/// Summary description for Tracer.
	/// </summary>
	/// <remarks>New implementation suggested on the Web</remarks>
	public class Tracer:ITracer
	{
		public Tracer()
		{
			
		}

		#region ITracer Members

		/// <summary>
		/// 
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		public void Write(string text)
		{
			// Text goes out only through OnTrace. With no subscriber it is dropped.
			this.Fire_OnTrace(text);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		public void WriteLine(string text)
		{
			// The newline is appended before routing through Write, so line writes raise the same
			// OnTrace event.
			this.Write(text+System.Environment.NewLine);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		public void WriteError(string text)
		{
			// Errors use a separate event, so OnTrace subscribers never see them.
			this.Fire_OnErrorTrace(text);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		public void WriteErrorLine(string text)
		{
			// As with WriteLine, Environment.NewLine is appended and OnErrorTrace is raised.
			this.WriteError(text+System.Environment.NewLine);
		}

		#endregion

		
		/// <summary>
		/// 
		/// </summary>
		public event TracerWriteEventHandler OnTrace;

		/// <summary>
		/// 
		/// </summary>
		public event TracerWriteEventHandler OnErrorTrace;

		/// <summary>
		/// 
		/// </summary>
		/// <param name="Text"></param>
		protected void Fire_OnTrace(string Text)
		{
			if(this.OnTrace!=null)
			{
				this.OnTrace(this,new TracerWriteEventArgs(Text));
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="Text"></param>
		protected void Fire_OnErrorTrace(string Text)
		{

			if(this.OnErrorTrace!=null)
			{
				this.OnErrorTrace(this,new TracerWriteEventArgs(Text));
			}
		}

	}

	/// <summary>
	/// Carries the text of one write, including any newline appended by the Line variants.
	/// </summary>
	public class TracerWriteEventArgs:EventArgs
	{
		/// <summary>
		/// 
		/// </summary>
		public readonly string Text;

		/// <summary>
		/// 
		/// </summary>
		/// <param name="Text"></param>
		public TracerWriteEventArgs(string Text)
		{
			this.Text=Text;
		}
	}

}
