using System;
using System.Threading;

namespace Debugger.ScriptingEx.Helpers.Variables
{
	/// <summary>
	/// Summary description for ScriptExpression.
	/// </summary>
	/// <remarks>It needs to be evaluated in a Thread with ApartamentState=ApartmentState.MTA
	/// Otherwise it may fail and leave the framework in a bad state</remarks>
	public class Expression:ActiveScriptLibLib.IDebugExpressionCallBack
	{
		/// <summary>
		/// 
		/// </summary>
		private ActiveScriptLibLib.DebugStackFrameDescriptor StackFrameDescriptor;

		/// <summary>
		/// 
		/// </summary>
		/// <param name="stackFrameDescriptor"></param>
		public Expression(ActiveScriptLibLib.DebugStackFrameDescriptor stackFrameDescriptor)
		{
			StackFrameDescriptor=stackFrameDescriptor;
		}

		/// <summary>
		/// 
		/// </summary>
		public void onComplete()
		{
			//Script Expression Evaluated
			evCompleted.Set();
		}


		/// <summary>
		/// 
		/// </summary>
		private AutoResetEvent evCompleted = new AutoResetEvent(false);


		/// <summary>
		/// 
		/// </summary>
		protected void WaitToComplete()
		{
			//Wait until Eval function complete evaluating the expression
			evCompleted.WaitOne();
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="expression"></param>
		/// <returns></returns>
		/// <remarks>Only 2 Types of Expressions are Evaluated in  a Variable Context:
		/// Variables Expressions and
		/// Watch Expressions(REPL which may add 
		/// variables to the context or only inspect variables})
		/// </remarks>
		public string Eval(string expression)
		{
			try
			{
				//Query the Scope
				ActiveScriptLibLib.IDebugExpressionContext de=(ActiveScriptLibLib.IDebugExpressionContext) this.StackFrameDescriptor.pdsf;
				
				ActiveScriptLibLib.IDebugExpression iDbgExpr;
				
				// Eval and Execute differ only in the flag passed here (3 versus 2) and in what
				// they return.
				de.ParseLanguageText(expression,10,string.Empty,3,out iDbgExpr);

				// Start reports back through onComplete on this object. Because the event is
				// auto-reset, each Start must be matched by exactly one wait, and the wait has no
				// timeout.
				iDbgExpr.Start(this);

				WaitToComplete();

				string result=string.Empty;
				
				int errCode=0;

				// errCode is not checked here, so the result string is returned whatever the
				// engine reports.
				iDbgExpr.GetResultAsString(out errCode,out result);

				return result;
			}
			catch(Exception ex)
			{
				// Any exception comes back as text, so a caller cannot tell a failure from a
				// result by its type.
				return ex.ToString();
			}
		}



		/// <summary>
		/// 
		/// </summary>
		/// <param name="expression"></param>
		/// <returns></returns>
		public bool Execute(string expression)
		{
			bool ret=false;
			
			try
			{
				//Query the Scope
				ActiveScriptLibLib.IDebugExpressionContext de=(ActiveScriptLibLib.IDebugExpressionContext) this.StackFrameDescriptor.pdsf;
				
				ActiveScriptLibLib.IDebugExpression iDbgExpr;
				
				de.ParseLanguageText(expression,10,string.Empty,2,out iDbgExpr);

				iDbgExpr.Start(this);

				WaitToComplete();

				string result=string.Empty;
				
				int errCode=0;

				iDbgExpr.GetResultAsString(out errCode,out result);

				// Success means an error code of 0. Any exception leaves ret false.
				ret=(0==errCode);
			}
			catch
			{
				
			}
			return ret;
		}
	}
}
