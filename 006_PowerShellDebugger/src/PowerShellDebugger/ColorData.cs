/*
 * Immutable pairing of a foreground and a background console color with any object, so that each
 * queued output item keeps the colors that were in effect when it was added.
 */
using System;
using System.Management.Automation.Host;

namespace PowerShellDebugger
{
	public class ColorData
	{
		
		private ConsoleColor foreColor;
		public ConsoleColor ForeColor
		{
			get
			{
				return foreColor;
			}
		}
		
		private ConsoleColor backColor;
		public ConsoleColor BackColor
		{
			get
			{
				return backColor;
			}
		}
		
		private Object data;
		public Object Data
		{
			get
			{
				return data;
			}
		}
		
		public ColorData(ConsoleColor foreColor, ConsoleColor backColor, Object data)
		{
			this.foreColor = foreColor;
			this.backColor = backColor;
			this.data = data;
		}
	}
}
