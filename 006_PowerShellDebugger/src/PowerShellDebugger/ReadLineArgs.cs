/*
 * Event arguments for a line read: a copy of the cursor position where input starts, plus the
 * subscriber's line, returned once it calls Resume.
 */
using System;
using System.Management.Automation.Host;
using System.Threading;

namespace PowerShell.Debugger
{
	public class ReadLineArgs : EventArgs
	{
		private String readedLine = String.Empty;
		public String ReadedLine
		{
			get
			{
				return readedLine;
			}
			set
			{
				readedLine = value;
			}
		}
		
		private Coordinates startPoint;
		public Coordinates StartPoint
		{
			get
			{
				return startPoint;
			}
		}
		
		private AutoResetEvent resumeHandler;
		
		internal ReadLineArgs(Coordinates startPoint)
		{
			this.startPoint = new Coordinates(startPoint.X, startPoint.Y);
			resumeHandler = new AutoResetEvent(false);
		}
		/// <summary>
		/// Resume may come before Wait, since the event stays signaled until this wait consumes it.
		/// Returns true only when Resume beats the stop handle.
		/// </summary>
		internal Boolean Wait(AutoResetEvent stopWaitAndExit)
		{
			return WaitHandle.WaitAny(new WaitHandle[] {resumeHandler, stopWaitAndExit}) == 0;
		}
		
		public void Resume()
		{
			resumeHandler.Set();
		}
	}
}
