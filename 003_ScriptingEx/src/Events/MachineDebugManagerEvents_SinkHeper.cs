/*
 * Handles machine debug manager notifications. When a script application is added, it stores that
 * application's cookie and interface and connects the application debugger given at construction.
 * If the sink was built as active, it also asks the application to break at once. On removal, it
 * disconnects only the application whose cookie it stored.
 */
using System.Runtime.InteropServices;
using ActiveScriptLibLib;

namespace Debugger.ScriptingEx.Events
{
	/// <summary>
	/// Summary description for MachineDebugManagerEvents_SinkHeper.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	internal class MachineDebugManagerEvents_SinkHeper : IMachineDebugManagerEvents
	{
		private ActiveScriptLibLib.IApplicationDebugger  _ad=null;
		
		private ActiveScriptLibLib.IRemoteDebugApplication _pda=null;
		
		private uint _dwAppCookie;

		private bool _DebuggerActive=false;

		public uint AppCookie {get{return this._dwAppCookie;}}

		public ActiveScriptLibLib.IRemoteDebugApplication Pda {get{return this._pda;}}

		public MachineDebugManagerEvents_SinkHeper(bool bDebuggerActive,IApplicationDebugger ad)
		{
			this._DebuggerActive=bDebuggerActive;
			this._ad=ad;
		}
		
		
		#region IMachineDebugManagerEvents Members

		public int onAddApplication(ActiveScriptLibLib. IRemoteDebugApplication pda, uint dwAppCookie)
		{
			// Each added application overwrites both fields, so only the most recent one is
			// tracked.
			this._dwAppCookie=dwAppCookie;

			this._pda=pda;

			pda.ConnectDebugger(this._ad);

			//This is very neccesary
			if(this._DebuggerActive)
				pda.CauseBreak();

			return 0;
		}

		public int onRemoveApplication(ActiveScriptLibLib. IRemoteDebugApplication pda,uint dwAppCookie)
		{

			// The cookie check leaves the connection alone when some other application is removed.
			if(_dwAppCookie==dwAppCookie)
					pda.DisconnectDebugger();

			return 0;
		}

		#endregion
	}
}
