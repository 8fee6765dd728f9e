/*
 * Implements the remote debug application event interface with handlers that only write to the
 * trace output. Every handler except OnBreakFlagChange writes the same fixed text, so the trace
 * shows that an event arrived but not which one. No handler keeps state or passes the event on.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using ActiveScriptLibLib;
using Debugger.ScriptingEx.Helpers.CodeContext;
using Debugger.Interfaces.BreakPoints;

namespace Debugger.ScriptingEx.Events
{
	/// <summary>
	/// With ClassInterfaceType.None, COM clients reach this object only through the implemented
	/// event interface, not through a generated class interface.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	internal class RemoteDebugApplicationEvents_Sink : IRemoteDebugApplicationEvents
	{
		#region IRemoteDebugApplicationEvents Members

		public void OnConnectDebugger(ActiveScriptLibLib.IApplicationDebugger pad)
		{
			Trace.WriteLine("1");
		}

		public void OnDisconnectDebugger()
		{
			Trace.WriteLine("1");
		}

		public void OnSetName(string pstrName)
		{
			Trace.WriteLine("1");
		}

		public void OnDebugOutput(string pstr)
		{
			Trace.WriteLine("1");
		}

		public void OnClose()
		{
			Trace.WriteLine("1");
		}

		public void OnEnterBreakPoint(ActiveScriptLibLib.IRemoteDebugApplicationThread prdat)
		{
			Trace.WriteLine("1");
		}

		public void OnLeaveBreakPoint(ActiveScriptLibLib.IRemoteDebugApplicationThread prdat)
		{
			Trace.WriteLine("1");
		}

		public void OnCreateThread(ActiveScriptLibLib.IRemoteDebugApplicationThread prdat)
		{
			Trace.WriteLine("1");
		}

		public void OnDestroyThread(ActiveScriptLibLib.IRemoteDebugApplicationThread prdat)
		{
			Trace.WriteLine("1");
		}

		public void OnBreakFlagChange(ActiveScriptLibLib.APPBREAKFLAGS abf,ActiveScriptLibLib.IRemoteDebugApplicationThread prdatSteppingThread)
		{
			
			// This is the only handler whose output carries event data: it writes the received
			// break flags.
			Trace.WriteLine(abf);
			
		}

		#endregion
	}
}
