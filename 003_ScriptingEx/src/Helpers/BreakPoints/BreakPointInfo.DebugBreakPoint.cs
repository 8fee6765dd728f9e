using System;
using ActiveScriptLibLib;

namespace Debugger.ScriptingEx.Helpers.BreakPoints
{
	/// <summary>
	/// Summary description for BreakPointInfo.
	/// </summary>
	/// <remarks>It's possible to create expression evaluations as 
	/// breakpoints or assertions
	/// </remarks>
	public partial class BreakPointInfo
	{
		/// <summary>
		/// 
		/// </summary>
		public readonly UInt32 Line;

		/// <summary>
		/// 
		/// </summary>
		public readonly UInt32 Offset;

		/// <summary>
		/// 
		/// </summary>
		public readonly UInt32 CharPosition;

		/// <summary>
		/// 
		/// </summary>
		public readonly UInt32 NumChars;
		
		/// <summary>
		/// 
		/// </summary>
		/// <param name="DebugBreakPoint"></param>
		public BreakPointInfo(IDebugBreakPoint DebugBreakPoint) : base(null)
		{
			IDebugDocumentContext iDebugDocumentContext=DebugBreakPoint.GetDocumentContext();

			IDebugDocument iDebugDocument;

			iDebugDocumentContext.GetDocument(out iDebugDocument);
			
			// This is a direct cast, so a document without text support throws
			// InvalidCastException here and the constructor fails before either lookup.
			IDebugDocumentText iDebugDocumentText=(IDebugDocumentText) iDebugDocument;

			try
			{
				iDebugDocumentText.GetPositionOfContext(iDebugDocumentContext,out this.CharPosition,out this.NumChars);
			}
			catch(Exception)
			{
			}
			// This runs even when the position lookup failed, and then looks up whatever
			// CharPosition holds, which may still be its default 0.
			try
			{
				iDebugDocumentText.GetLineOfPosition(this.CharPosition,out this.Line,out this.Offset);
			}
			catch
			{}
		}
	}
}
