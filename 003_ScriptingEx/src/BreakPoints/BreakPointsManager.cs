/*
 * Keeps the breakpoints of one script in a single BreakPointsCollection and offers line-based
 * operations on it: set, toggle presence, toggle enabled state, remove and clear. Every method
 * reaches the collection through the BreakPoints property, so callers and these methods work on
 * the same instance. The toggle methods treat an ArgumentException from GetAtLine as meaning that
 * the line has no breakpoint, and they create one instead.
 */
using System;
using Debugger.Interfaces.BreakPoints;

namespace Debugger.ScriptingEx.BreakPoints
{
	/// <summary>
	/// 
	/// </summary>
	/// <remarks>You may build-in extended properties in this class
	/// Such as Name,Expressions,File,etc</remarks>
	public  class BreakPointsManager
	{
		/// <summary>
		/// 
		/// </summary>
		protected BreakPointsCollection _BreakPoints=new BreakPointsCollection();

		/// <summary>
		/// 
		/// </summary>
		public BreakPointsManager()
		{

		}


		/// <summary>
		/// 
		/// </summary>
		public BreakPointsCollection BreakPoints
		{
			get
			{
				return this._BreakPoints;
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="LineIndex"></param>
		/// <param name="Enabled"></param>
		/// <returns></returns>
		public IBreakPoint SetBreakPoint(int LineIndex,bool Enabled)
		{
			
			BreakPoint nBreakPoint=new BreakPoint(LineIndex,Enabled);
			// Add's return value is used as an index into the collection, so the breakpoint
			// returned is read back from the collection.
			return this.BreakPoints[ this.BreakPoints.Add(nBreakPoint) ];
			
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="LineIndex"></param>
		public IBreakPoint SetBreakPoint(int LineIndex)
		{
			BreakPoint nBreakPoint=new BreakPoint(LineIndex);
			
			return this.BreakPoints[this.BreakPoints.Add(nBreakPoint)];
		}
		
		/// <summary>
		/// 
		/// </summary>
		/// <param name="LineIndex"></param>
		public IBreakPoint TogleBreakPoint(int LineIndex)
		{
			try
			{
				IBreakPoint breakPoint=this.BreakPoints.GetAtLine(LineIndex);
				
				// The breakpoint is removed before it is returned, so the caller gets an object
				// that is no longer in the collection.
				this.BreakPoints.Remove(breakPoint);
				
				return breakPoint;
			}
			catch(System.ArgumentException)
			{
				// An ArgumentException from GetAtLine is treated here as meaning that the line has
				// no breakpoint, so a new one is added and returned.
				IBreakPoint breakPoint=new BreakPoint(LineIndex);
				
				this.BreakPoints.Add(breakPoint);

				return breakPoint;
			}
		}


		/// <summary>
		/// 
		/// </summary>
		/// <param name="LineIndex"></param>
		public IBreakPoint TogleBreakPointState(int LineIndex)
		{
			try
			{
				IBreakPoint breakPoint=this.BreakPoints.GetAtLine(LineIndex);
				
				// The breakpoint is flipped in place and stays in the collection.
				breakPoint.Enabled=!breakPoint.Enabled;

				return breakPoint;
			}
			catch(System.ArgumentException)
			{
				// On a line without a breakpoint, toggling the state adds a new breakpoint instead
				// of failing.
				IBreakPoint breakPoint=new BreakPoint(LineIndex);
				
				this.BreakPoints.Add(breakPoint);

				return breakPoint;
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="LineIndex"></param>
		public void RemoveBreakPoint(int LineIndex)
		{
			// There is no catch here, so if GetAtLine throws for a line without a breakpoint, the
			// exception reaches the caller.
			IBreakPoint breakPoint=this.BreakPoints.GetAtLine(LineIndex);
			
			this.BreakPoints.Remove(breakPoint);
		}

		/// <summary>
		/// 
		/// </summary>
		public void Clear()
		{
			this.BreakPoints.RemoveAll();
		}
	}
}
