using System;
using ActiveScriptLibLib;
using System.Collections;

namespace Debugger.ScriptingEx.Helpers.CodeContext
{
	/// <summary>
	/// Summary description for StackFrames.
	/// </summary>
	public class StackFrames 
	{
		/// <summary>
		/// 
		/// </summary>
		protected ActiveScriptLibLib.IRemoteDebugApplicationThread _DebugAppThread;

		/// <summary>
		/// 
		/// </summary>
		protected StackFrame[] _Stack=null;

		/// <summary>
		/// 
		/// </summary>
		/// <param name="debugAppThread"></param>
		public StackFrames(IRemoteDebugApplicationThread debugAppThread)
		{
			this._DebugAppThread=debugAppThread;
		}

		/// <summary>
		/// StackTrace
		/// </summary>
		/// <remarks>Lazy Initialization</remarks>
		public StackFrame[] Stack
		{
			get
			{
				if(this._Stack==null)
				{
					// The stack is enumerated once per instance, so a new StackFrames is needed to
					// see a later stack.
					this._Stack=StackFrame.RetrieveStackFrame(this._DebugAppThread);
				}
				return this._Stack;
			}
		}

		/// <summary>
		/// the Current StackFrame
		/// </summary>
		public StackFrame CurrentStackFrame
		{
			get 
			{
				// Assumes at least one frame. An empty stack makes this throw
				// IndexOutOfRangeException.
				return this.Stack[0];
			}
		}
	}
}
