/*
 * Event arguments for a key read. The subscriber fills KeyInfo and calls Resume while the reading
 * thread blocks in Wait, which reports whether Resume or the stop handle came first.
 */
using System;
using System.Management.Automation.Host;
using System.Threading;

namespace PowerShell.Debugger
{
	public class ReadKeyArgs : EventArgs
	{
		
		private ReadKeyOptions options;
		public ReadKeyOptions Options
		{
			get
			{
				return options;
			}
		}
		
		private KeyInfo keyInfo;
		public KeyInfo KeyInfo
		{
			get
			{
				return keyInfo;
			}
			set
			{
				this.keyInfo = value;
			}
		}
		
		private AutoResetEvent resumeHandler;
		
		internal ReadKeyArgs(ReadKeyOptions options)
		{
			this.options = options;
			resumeHandler = new AutoResetEvent(false);
		}
		
		~ReadKeyArgs()
		{
			if(this.resumeHandler != null)
			{
				this.resumeHandler.Close();
				this.resumeHandler = null;
			}
		}

		/// <summary>
		/// Resume nulls the handle, so a Resume made before Wait starts makes Wait return false.
		/// Either way, the handle is closed when the wait ends.
		/// </summary>
		internal Boolean Wait(AutoResetEvent stopWaitAndExit)
		{
			Boolean result;
			if(this.resumeHandler != null)
			{
				try
				{
					result = WaitHandle.WaitAny(new WaitHandle[] {resumeHandler, stopWaitAndExit}) == 0;
				}
				finally
				{
					if(this.resumeHandler != null)
					{
						this.resumeHandler.Close();
						this.resumeHandler = null;
					}
				}
			}
			else
			{
				return false;
			}
			return result;
		}
		
		public void Resume()
		{
			if(this.resumeHandler != null)
			{
				resumeHandler.Set();
				this.resumeHandler = null;
			}
		}
	}
}
