using System;
using System.Runtime.InteropServices;
using ActiveScriptLibLib;

namespace Debugger.ScriptingEx.Helpers.CodeContext
{
	/// <summary>
	/// Summary description for CodeContextInfo.
	/// </summary>
	public class CodeContextInfo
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
		/// <param name="DebugCodeContext"></param>
		public CodeContextInfo(IDebugCodeContext DebugCodeContext)
		{
			IDebugDocumentContext iDebugDocumentContext;
			DebugCodeContext.GetDocumentContext(out iDebugDocumentContext);

			IDebugDocument iDebugDocument;
			iDebugDocumentContext.GetDocument(out iDebugDocument);
			
			// 'as' gives null when the document has no text interface; the lookups below then
			// throw and are caught, which leaves all four fields at 0.
			IDebugDocumentText iDebugDocumentText=iDebugDocument as IDebugDocumentText;

			try
			{
				try
				{
					iDebugDocumentText.GetPositionOfContext(iDebugDocumentContext,out this.CharPosition,out this.NumChars);
				}
				catch
				{
					//Just catch even though this cause errors sometimes I have no idea why
				}
				// This runs even when the position lookup failed, and then uses CharPosition as it
				// stands, possibly 0.
				try
				{
					iDebugDocumentText.GetLineOfPosition(this.CharPosition,out this.Line,out this.Offset);
				}
				catch
				{
					//Just catch even though this cause errors sometimes I have no idea why
				}
			}
			catch
			{
				
			}
			// Releases the COM references now instead of at finalization.
			if (Marshal.IsComObject(iDebugDocumentText)) System.Runtime.InteropServices.Marshal.ReleaseComObject(iDebugDocumentText);
			if (Marshal.IsComObject(iDebugDocumentContext)) System.Runtime.InteropServices.Marshal.ReleaseComObject(iDebugDocumentContext);
			
		}

				
	}
}
