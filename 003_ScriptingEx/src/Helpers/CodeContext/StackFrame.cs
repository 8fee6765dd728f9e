using System;
using System.Collections;
using Debugger.ScriptingEx.Helpers.Variables;

namespace Debugger.ScriptingEx.Helpers.CodeContext
{
	/// <summary>
	/// Summary description for StackFrame.
	/// </summary>
	public class StackFrame
	{
		/// <summary>
		/// 
		/// </summary>
		private ActiveScriptLibLib.DebugStackFrameDescriptor StackFrameDescriptor;

		/// <summary>
		/// 
		/// </summary>
		private string _funcName=null;

		/// <summary>
		/// Variable Expression to be evaluated
		/// </summary>
		/// <remarks>Lazy initialization is used</remarks>
		protected Expression _Evaluate=null;

		/// <summary>
		/// Variables avaliable in current scope
		/// </summary>
		/// <remarks>Lazy initialization is used</remarks>
		protected Variable[] _Variables=null;

		/// <summary>
		/// Current CodeContext
		/// </summary>
		/// <remarks>Lazy initialization is used</remarks>
		protected CodeContextInfo _CodeContext=null;


		/// <summary>
		/// 
		/// </summary>
		/// <param name="stackFrameDescriptor"></param>
		public StackFrame(ActiveScriptLibLib.DebugStackFrameDescriptor stackFrameDescriptor)
		{
			// All other members read from this descriptor lazily, so nothing is queried from the
			// engine until first use.
			this.StackFrameDescriptor=stackFrameDescriptor;
		}

		/// <summary>
		/// ToString misleads to functionName
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return FunctionName;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		/// <remarks>Lazy Initialization</remarks>
		public string FunctionName
		{
			get
			{
				if(this._funcName==null)
				{
					// The name is fetched once and cached. If the call yields null, the cache
					// stays empty and it is fetched again on the next read.
					this.StackFrameDescriptor.pdsf.GetDescriptionString(1,out _funcName);
				}
				return this._funcName;
			}
		}

		/// <summary>
		/// 
		/// </summary>
		public uint Version
		{
			get
			{
				// Returns the descriptor's dwMin field as is.
				return this.StackFrameDescriptor.dwMin;
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		/// <remarks>Lazy Initialization</remarks>
		public Expression Evaluate
		{
			get
			{
				if(this._Evaluate==null)
				{
					// One Expression is reused for every evaluation on this frame, so evaluations
					// share its completion event.
					this._Evaluate=new Expression(this.StackFrameDescriptor);
				}
				return this._Evaluate;
			}
		}

		/// <summary>
		/// Returns the Variable in the current scope
		/// </summary>
		/// <returns>An array of Variables</returns>
		/// <remarks>Lazy Initialization</remarks>
		public Variable[] Variables
		{
			get
			{
				if(this._Variables==null)
				{
					// Variables are captured on first read. Later changes in the frame show up
					// only in new StackFrame objects.
					this._Variables=Variable.Variables(this.StackFrameDescriptor);
				}
				return this._Variables;
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		/// <remarks>Lazy Initialization</remarks>
		public CodeContextInfo CodeContext
		{
			get
			{
				if(this._CodeContext==null)
				{
					ActiveScriptLibLib.IDebugCodeContext cc;
					// The code context is requested from the engine once and then cached.
					this.StackFrameDescriptor.pdsf.GetCodeContext(out cc);
					this._CodeContext=new CodeContextInfo(cc);
				}
				return this._CodeContext;
			}
		}



		/// <summary>
		/// 
		/// </summary>
		/// <param name="debugAppThread"></param>
		/// <returns></returns>
		public static StackFrame[] RetrieveStackFrame(ActiveScriptLibLib.IRemoteDebugApplicationThread debugAppThread)
		{
			ArrayList list = new ArrayList();

			ActiveScriptLibLib.IEnumDebugStackFrames iesf  = null;

			debugAppThread.EnumStackFrames(out iesf);
						
			System.UInt32 pceltFetched; 

			ActiveScriptLibLib.DebugStackFrameDescriptor stackFrameDescriptor;
			
			// Frames are read one per call until Next fetches none, so an empty enumeration gives
			// an empty array.
			iesf.Next(1,out stackFrameDescriptor,out pceltFetched);

			while(pceltFetched>0)
			{
				list.Add(new StackFrame(stackFrameDescriptor));

				iesf.Next(1,out stackFrameDescriptor,out pceltFetched);
			}
			// Frames keep the order in which the enumerator returned them.
			return (StackFrame[])list.ToArray(typeof(StackFrame));
		}
	}
}
