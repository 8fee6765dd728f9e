// STAND-IN: not Microsoft's Active Script debugging interop (Process Debug Manager, COM, Windows only).
// It declares only the interfaces, enums and structs that 003 ScriptingEx calls, as plain managed types,
// in the interop's namespace. MachineDebugManager.cs implements them against the stand-in script host
// (stubs/ScriptHost, answering to cscript.exe / wscript.exe).
using System;
using System.Runtime.InteropServices.ComTypes;

namespace ActiveScriptLibLib
{
	/// <summary>
	/// The Active Script debugging enum also has block, host-initiated, language-initiated and JIT
	/// reasons, so the error reason is 6 there but 3 here; the stub manager casts the integer its
	/// script host sends straight to this enum.
	/// </summary>
	public enum BREAKREASON { BREAKREASON_STEP, BREAKREASON_BREAKPOINT, BREAKREASON_DEBUGGER_HALT, BREAKREASON_ERROR }

	public enum BREAKRESUME_ACTION { BREAKRESUMEACTION_ABORT, BREAKRESUMEACTION_CONTINUE, BREAKRESUMEACTION_STEP_INTO, BREAKRESUMEACTION_STEP_OVER, BREAKRESUMEACTION_STEP_OUT }

	/// <summary>
	/// Only the skip action is declared, and it is 0 here, where in the Active Script debugging
	/// enum it is 2, after the re-execute and abort-call actions.
	/// </summary>
	public enum ERRORRESUMEACTION { ERRORRESUMEACTION_SkipErrorStatement }

	public enum BREAKPOINT_STATE { BREAKPOINT_DELETED, BREAKPOINT_DISABLED, BREAKPOINT_ENABLED }

	[Flags]
	public enum APPBREAKFLAGS { }

	[Flags]
	public enum DBGPROP_INFO_FLAGS { DBGPROP_INFO_NAME = 1, DBGPROP_INFO_TYPE = 2, DBGPROP_INFO_VALUE = 4, DBGPROP_INFO_FULLNAME = 0x20, DBGPROP_INFO_ATTRIBUTES = 8, DBGPROP_INFO_DEBUGPROP = 0x10 }

	public struct DebugStackFrameDescriptor
	{
		public IDebugStackFrame pdsf;
		public uint dwMin;
	}

	public struct DebugPropertyInfo
	{
		public DBGPROP_INFO_FLAGS ValidFields;
		public string Name;
		public string Type;
		public string Value;
		public string FullName;
		public IDebugProperty DebugProp;
	}

	public interface IApplicationDebugger
	{
		void onHandleBreakPoint(IRemoteDebugApplicationThread prpt, BREAKREASON br, IActiveScriptErrorDebug pError);
	}

	public interface IDebugSessionProvider
	{
	}

	public interface IMachineDebugManagerEvents
	{
		int onAddApplication(IRemoteDebugApplication pda, uint dwAppCookie);
		int onRemoveApplication(IRemoteDebugApplication pda, uint dwAppCookie);
	}

	public interface IRemoteDebugApplicationEvents
	{
	}

	public interface IRemoteDebugApplication
	{
		void ResumeFromBreakPoint(IRemoteDebugApplicationThread prptFocus, BREAKRESUME_ACTION bra, ERRORRESUMEACTION era);
		void CauseBreak();
		void ConnectDebugger(IApplicationDebugger pad);
		void DisconnectDebugger();
		void GetDebugger(out IApplicationDebugger pad);
	}

	public interface IRemoteDebugApplicationThread
	{
		void GetApplication(out IRemoteDebugApplication pprda);
		void EnumStackFrames(out IEnumDebugStackFrames ppedsf);
		void GetDescription(out string pbstrDescription, out string pbstrState);
	}

	public interface IEnumDebugStackFrames
	{
		void Next(uint celt, out DebugStackFrameDescriptor prgdsfd, out uint pceltFetched);
	}

	public interface IDebugStackFrame
	{
		void GetCodeContext(out IDebugCodeContext ppcc);
		void GetDescriptionString(int fLong, out string pbstrDescription);
		void GetDebugProperty(out IDebugProperty ppDebugProp);
	}

	public interface IDebugCodeContext
	{
		void GetDocumentContext(out IDebugDocumentContext ppsc);
		void SetBreakPoint(BREAKPOINT_STATE bps);
	}

	public interface IEnumDebugCodeContexts
	{
		void Next(uint celt, out IDebugCodeContext pscc, out uint pceltFetched);
	}

	public interface IDebugDocument
	{
	}

	public interface IDebugDocumentText : IDebugDocument
	{
		void GetLineOfPosition(uint cCharacterPosition, out uint pcLineNumber, out uint pcCharacterOffsetInLine);
		void GetPositionOfContext(IDebugDocumentContext psc, out uint pcCharacterPosition, out uint cNumChars);
		void GetContextOfPosition(uint cCharacterPosition, uint cNumChars, out IDebugDocumentContext ppsc);
	}

	public interface IDebugDocumentContext
	{
		void GetDocument(out IDebugDocument ppsd);
		void EnumCodeContexts(out IEnumDebugCodeContexts ppescc);
	}

	public interface IDebugBreakPoint
	{
		IDebugDocumentContext GetDocumentContext();
	}

	public interface IActiveScriptError
	{
		void GetExceptionInfo(EXCEPINFO[] pexcepinfo);
		void GetSourcePosition(out uint pdwSourceContext, out uint pulLineNumber, out int plCharacterPosition);
		void GetSourceLineText(out string pbstrSourceLine);
	}

	public interface IActiveScriptErrorDebug : IActiveScriptError
	{
	}

	public interface IDebugExpressionContext
	{
		void ParseLanguageText(string pstrCode, uint nRadix, string pstrDelimiter, uint dwFlags, out IDebugExpression ppe);
	}

	public interface IDebugExpression
	{
		void Start(IDebugExpressionCallBack pdecb);
		void GetResultAsString(out int phrResult, out string pbstrResult);
	}

	public interface IDebugExpressionCallBack
	{
		void onComplete();
	}

	public interface IDebugProperty
	{
		void SetValueAsString(string pszValue, uint nRadix);
		void EnumMembers(DBGPROP_INFO_FLAGS dwFieldSpec, uint nRadix, ref Guid refiid, out IEnumDebugPropertyInfo ppepi);
	}

	public interface IEnumDebugPropertyInfo
	{
		void Next(uint celt, DebugPropertyInfo[] pi, out uint pcEltsfetched);
		void Reset();
		void GetCount(out uint pcelt);
	}
}
