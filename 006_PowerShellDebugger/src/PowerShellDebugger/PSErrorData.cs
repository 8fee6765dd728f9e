/*
 * Copies the message, command name, line text, line number and column offset out of a PowerShell
 * ErrorRecord into plain fields. Because it is serializable, it travels by value across remoting
 * instead of holding the live record. ErrorInfo builds one lazily from its breakpoint data.
 */
using System;
using Debugger.Common;
using System.Management.Automation;

namespace PowerShellDebugger
{
	[Serializable]
	public class PSErrorData : IErrorData
	{
		private String line;
		private String command;
		private Int32 offsetInLine;
		private Int32 scriptLineNumber;
		private String exceptionMessage;
		
		public PSErrorData(ErrorRecord errorRecord)
		{
			// The message comes from ErrorDetails first, then from the exception, otherwise it is
			// empty. Without InvocationInfo, line and command stay null and both numbers stay 0. A
			// null record gives a null message, -1 for both numbers and empty strings.
			if((errorRecord != null))
			{
				if((errorRecord.ErrorDetails != null))
				{
					this.exceptionMessage = errorRecord.ErrorDetails.Message;
				}
				else if((errorRecord.Exception != null))
				{
					this.exceptionMessage = errorRecord.Exception.Message;
				}
				else
				{
					this.exceptionMessage = String.Empty;
				}
				if((errorRecord.InvocationInfo != null))
				{
					this.scriptLineNumber = errorRecord.InvocationInfo.ScriptLineNumber;
					this.offsetInLine = errorRecord.InvocationInfo.OffsetInLine;
					this.line = errorRecord.InvocationInfo.Line;
					if((errorRecord.InvocationInfo.MyCommand != null))
					{
						this.command = errorRecord.InvocationInfo.MyCommand.Name;
					}
					else
					{
						this.command = null;
					}
				}
			}
			else
			{
				this.exceptionMessage = null;
				this.scriptLineNumber = -1;
				this.offsetInLine = -1;
				this.command = String.Empty;
				this.line = String.Empty;
			}
		}
		
		public String Line
		{
			get
			{
				return this.line;
			}
		}
		
		public String Command
		{
			get
			{
				return this.command;
			}
		}
		
		public Int32 OffsetInLine
		{
			get
			{
				return this.offsetInLine;
			}
		}
		
		public Int32 ScriptLineNumber
		{
			get
			{
				return this.scriptLineNumber;
			}
		}
		
		public String ExceptionMessage
		{
			get
			{
				return this.exceptionMessage;
			}
		}
	}
}
