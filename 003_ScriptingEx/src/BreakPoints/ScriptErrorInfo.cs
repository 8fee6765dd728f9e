using System;
using System.Text;
using ActiveScriptLibLib;
using Debugger.Interfaces.BreakPoints;

namespace Debugger.ScriptingEx.BreakPoints
{
	/// <summary>
	/// 
	/// </summary>
	public class ScriptErrorInfo
	{
		/// <summary>
		/// Returns a message that description where and which error has occurred
		/// </summary>
		public readonly string LineText;

		/// <summary>
		/// SourceContext
		/// </summary>
		public readonly uint SourceContext;

		/// <summary>
		/// 
		/// </summary>
		public readonly uint LineNumber;

		/// <summary>
		/// 
		/// </summary>
		public readonly int CharPos;

		
		/// <summary>
		/// 
		/// </summary>
		public readonly System.Runtime.InteropServices.ComTypes.EXCEPINFO ExceptionInfo;

		
		/// <summary>
		/// 
		/// </summary>
		/// <param name="pScriptError"></param>
		public ScriptErrorInfo(ActiveScriptLibLib.IActiveScriptError pScriptError)
		{
			// GetExceptionInfo fills a one-element array, and its single entry is copied into
			// ExceptionInfo.
			System.Runtime.InteropServices.ComTypes.EXCEPINFO[]  pExInfo=new System.Runtime.InteropServices.ComTypes.EXCEPINFO[]{new System.Runtime.InteropServices.ComTypes.EXCEPINFO()};
			
			pScriptError.GetExceptionInfo(pExInfo);

			this.ExceptionInfo=pExInfo[0];

			// The out arguments write straight into the readonly fields, which is allowed only
			// inside the constructor.
			pScriptError.GetSourcePosition(out this.SourceContext,out this.LineNumber,out this.CharPos);

			try
			{
				//This throws an exception if there is no text for the line in which the error was detected
				//Example: missing Script Engine statements
				
				LineText=null;
				
				pScriptError.GetSourceLineText(out this.LineText);

			}
			catch(Exception)
			{
				// When the engine has no line text, LineText ends up empty rather than null.
				this.LineText=string.Empty;
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			System.Text.StringBuilder sb=new StringBuilder();

			// The +1 prints the stored line number 1-based, so a stored 4 shows as Line: 5.
			// CharPos is printed unchanged.
			sb.AppendFormat("Error Info: {2} at \t Line: {0}, Char: {1}",this.LineNumber+1,this.CharPos,this.ExceptionInfo.bstrDescription);

			return sb.ToString();
		}
	}
}
