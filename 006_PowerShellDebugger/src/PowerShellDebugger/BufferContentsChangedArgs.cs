/*
 * Event arguments that carry the buffer rectangle whose cells changed, for listeners to the raw
 * user interface's BufferContentsChanged event.
 */
using System;
using System.Management.Automation.Host;

namespace PowerShell.Debugger
{
	public class BufferContentsChangedArgs : EventArgs
    {
		private Rectangle changedRect;
		
		public BufferContentsChangedArgs(Rectangle changedRect)
		{
			this.changedRect = changedRect;
		}

		public Rectangle ChangedRect
		{
			get
			{
				return this.changedRect;
			}
		}
	}
}
