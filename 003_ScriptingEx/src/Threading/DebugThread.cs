using System;
using System.Threading;
using System.Runtime.CompilerServices;
using Debugger.ScriptingEx.Events;

namespace Debugger.ScriptingEx.Threading
{
	#region Threading
	/// <summary>
	/// Threading class that runs the ActiveScriptEngine debugger
	/// </summary>
	/// <remarks>
	/// It uses a EventHandler(DebbuggingThreadDeployedEventHandler) in order to fire the event to the main thread
	/// </remarks>
	internal class DebugThread
	{
		/// <summary>
		/// 
		/// </summary>
		protected Thread _threadDebug;

		/// <summary>
		/// Encapsulates src code information
		/// </summary>
		public readonly StartDebuggingInfo DebuggingInfo;

		/// <summary>
		/// Debug Thread class constructor
		/// </summary>
		/// <param name="code">ScriptSource</param>
		/// <param name="function">Function to invoke</param>
		public DebugThread(string code,string function)
		{
			// FileName stays empty, so the code is written to a temporary file before the host
			// runs it.
			this.DebuggingInfo=new StartDebuggingInfo(code,function);
		}

		/// <summary>
		/// Debug Thread class constructor
		/// </summary>
		/// <param name="fileName"></param>
		public DebugThread(string fileName)
		{
			// Reads the file for breakpoint offsets and passes no extra arguments.
			this.DebuggingInfo=new StartDebuggingInfo(fileName);
		}

		/// <summary>
		/// Debug Thread class constructor
		/// </summary>
		/// <param name="code">ScriptSource</param>
		/// <param name="function">Function to invoke</param>
		/// <param name="Arguments"></param>
		public DebugThread(string code,string function,string Arguments)
		{
			this.DebuggingInfo=new StartDebuggingInfo(code,function,Arguments);
		}
		
		/// <summary>
		/// Debug Thread class constructor
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="Arguments"></param>
		/// <param name="isFile"></param>
		public DebugThread(string fileName,string Arguments,bool isFile)
		{
			// isFile has no effect on the stored values.
			this.DebuggingInfo=new StartDebuggingInfo(fileName,Arguments,isFile);
		}

		
		/// <summary>
		/// Encapsulates information about the script src code( the method to invoke, its arguments and so on
		/// </summary>
		public class StartDebuggingInfo
		{
			/// <summary>
			/// 
			/// </summary>
			/// <param name="code"></param>
			/// <param name="function"></param>
			public StartDebuggingInfo(string code,string function):this(code,function,null)
			{
			}

			/// <summary>
			/// 
			/// </summary>
			public readonly string SrcCode=string.Empty;

			/// <summary>
			/// 
			/// </summary>
			public readonly string FunctionName=string.Empty;

			/// <summary>
			/// 
			/// </summary>
			public readonly string FileName=string.Empty;

			/// <summary>
			/// 
			/// </summary>
			public readonly string Arguments;

			/// <summary>
			/// 
			/// </summary>
			/// <param name="code"></param>
			/// <param name="function"></param>
			/// <param name="Arguments"></param>
			public StartDebuggingInfo(string code,string function,string Arguments)
			{
				this.SrcCode=code;
				this.FunctionName=function;
			
				this.Arguments=Arguments;
			}

			/// <summary>
			/// 
			/// </summary>
			/// <param name="fileName"></param>
			public StartDebuggingInfo(string fileName):this(fileName,null,true)
			{
			}

			/// <summary>
			/// 
			/// </summary>
			/// <param name="fileName"></param>
			/// <param name="Arguments"></param>
			/// <param name="isFile"></param>
			public StartDebuggingInfo(string fileName,string Arguments,bool isFile):this(GetCode(fileName),string.Empty,Arguments)
			{
				//If we are an startup file
				this.FileName=fileName;
			}

			/// <summary>
			/// 
			/// </summary>
			/// <param name="fileName"></param>
			/// <returns></returns>
			private static string GetCode(string fileName)
			{
				// Any read failure yields an empty string, so the session still starts, with no
				// lines available for placing breakpoints.
				string str="";
				try
				{
					using(System.IO.StreamReader sr=new System.IO.StreamReader(fileName))
					{
						str=sr.ReadToEnd();
						sr.Close();
					}
				}
				catch{}
				return str;
			}
		}

		/// <summary>
		/// 
		/// </summary>
		public event DebbuggingThreadDeployedEventHandler OnDebugThread;

		/// <summary>
		/// 
		/// </summary>
		protected void Fire_OnDebugThread()
		{
			// With no subscriber the thread ends at once and nothing runs, so subscribe before
			// StartThread.
			if(this.OnDebugThread!=null)
			{
				this.OnDebugThread(this,new DebbuggingThreadDeployedEventArgs(this.DebuggingInfo));
			}
		}

		/// <summary>
		/// Starts the Debug Thread
		/// Internally it creates a thread
		/// </summary>
		/// <remarks> The thread runs in the context of an MTA (multiple thread appartment)COM model</remarks>
		public void StartThread()
		{
			// A new thread is a foreground thread by default, so it keeps the process alive until
			// the script host exits.
			this._threadDebug=new Thread(new ThreadStart(OnStartDebug));

			try
			{
				// If the apartment cannot be set, the thread still starts.
				this._threadDebug.TrySetApartmentState(ApartmentState.MTA);	
		
			}
			catch(Exception)
			{
			}

		
			this._threadDebug.Start(); 
	
		}
		/// <summary>
		/// 
		/// </summary>
		protected void OnStartDebug()
		{
			// Runs the whole debugging session on this thread.
			Fire_OnDebugThread();
		}
	}
	#endregion

	#region DebbuggingThreadDeployedEventHandler
	
	/// <summary>
	/// EventHandler declaration for values
	/// </summary>
	internal delegate void DebbuggingThreadDeployedEventHandler(object Sender,DebbuggingThreadDeployedEventArgs e);
	
	#endregion

	#region DebbuggingThreadDeployedEventArgs

	/// <summary>
	/// EventArg for a value 
	/// </summary>
	internal class DebbuggingThreadDeployedEventArgs:EventArgs
	{
		/// <summary>
		/// 
		/// </summary>
		public readonly DebugThread.StartDebuggingInfo DebuggingInfo;

		/// <summary>
		/// 
		/// </summary>
		/// <param name="debuggingInfo"></param>
		public DebbuggingThreadDeployedEventArgs(DebugThread.StartDebuggingInfo debuggingInfo)
		{
			this.DebuggingInfo=debuggingInfo;
		}
	}

	#endregion

}
