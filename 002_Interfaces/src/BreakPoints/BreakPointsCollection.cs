using System;
using System.Collections;

namespace Debugger.Interfaces.BreakPoints {
	/// <summary>
	/// Represents collection of IBreakPoint objects.
	/// </summary>
	public class BreakPointsCollection : ArrayList {
		/// <summary>
		/// The setter writes straight to the list, so the new item gets no Changed subscription and
		/// raises no BreakPointAdded.
		/// </summary>
		public IBreakPoint this[int iIndex] {
			get {
				return (IBreakPoint)base[iIndex];
			}
			set {
				base[iIndex] = value;
			}
		}

		/// <summary>
		/// Adds a breakpoint, or updates the activity of the one already at the same line.
		/// </summary>
		public int Add(IBreakPoint BreakPoint) {
			// Line numbers stay unique. A duplicate only copies Enabled onto the existing entry,
			// which keeps its own Tag, and that entry's index is returned. Changing Enabled there
			// still raises BreakPointChanged through the existing subscription.
			for (int i = 0; i < this.Count; i++) {
				IBreakPoint bp = this[i];
				if (bp.LineNumber == BreakPoint.LineNumber) {

					// We do not need to fire anything here since the breakpoint is existant
					//	we will only modify the state of activation of the breakpoint.
					bp.Enabled = BreakPoint.Enabled;
					return i;
				}
			}

			// Subscribe first so later LineNumber or Enabled changes surface as BreakPointChanged.
			BreakPoint.Changed += new EventHandler(BreakPoint_Changed);
			int iReturn = base.Add(BreakPoint);
			
			// We fire the event to notify our subscribers that we have indeed added a 
			//	new breakpoint.
			Fire_BreakPointAdded(BreakPoint);
			return iReturn;
		}

		/// <summary>
		/// Returns the breakpoint which is located at the given linenumber.
		/// </summary>
		public IBreakPoint GetAtLine(int LineIndex) {
			// Linear scan that returns the first breakpoint on the line.
			foreach (IBreakPoint bp in this)
				if (bp.LineNumber == LineIndex)
					return bp;

			throw new ArgumentException("No breakpoint at given line", "LineIndex");
		}

		/// <summary>
		/// Removes the given breakpoint, if found at LineNumber
		/// </summary>
		public void Remove(IBreakPoint BreakPoint) {
			// Matches by line number, so whatever entry sits on that line is removed, not
			// necessarily the instance passed. No match is ignored.
			try {
				IBreakPoint bp = this.GetAtLine(BreakPoint.LineNumber);
				base.Remove(bp);
				this.Fire_BreakPointRemoved(bp);
			} catch (ArgumentException) { }
		}

		/// <summary>
		/// Removes the breakpoint at the specified index.
		/// </summary>
		public  new void RemoveAt(int iIndex) {
			// Any exception is swallowed, including a bad index or one thrown by a
			// BreakPointRemoved handler.
			try {
				IBreakPoint bp = this[iIndex];
				base.RemoveAt(iIndex);
				this.Fire_BreakPointRemoved(bp);
			} catch (Exception) { }
		}

		/// <summary>
		/// Removes all breakpoints from the collection.
		/// </summary>
		public void RemoveAll() {
			// Goes through this class's RemoveAt, so each entry is unsubscribed and raises
			// BreakPointRemoved.
			while (this.Count > 0)
				this.RemoveAt(0);
		}


		#region Raising Events to the breakpoint
		public event BreakPointCollectionChangedEventHandler BreakPointAdded;

		protected void Fire_BreakPointAdded(IBreakPoint BP) {
			if (BreakPointAdded != null) {
				BreakPointAdded.Invoke(this, new BreakPointCollectionChangedEventArgs(this, BP));
			}
		}

		public event BreakPointCollectionChangedEventHandler BreakPointChanged;

		protected void Fire_BreakPointChanged(IBreakPoint BP) {
			if (BreakPointChanged != null) {
				BreakPointChanged.Invoke(this, new BreakPointCollectionChangedEventArgs(this, BP));
			}
		}


		public event BreakPointCollectionChangedEventHandler BreakPointRemoved;
		protected void Fire_BreakPointRemoved(IBreakPoint BP) {
			// A fresh delegate removes the earlier one because delegates compare equal on target
			// and method.
			BP.Changed -= new EventHandler(BreakPoint_Changed);
			if (BreakPointRemoved != null) {
				BreakPointRemoved.Invoke(this, new BreakPointCollectionChangedEventArgs(this, BP));
			}
		}
		#endregion

		private void BreakPoint_Changed(object sender, EventArgs e) {
			this.Fire_BreakPointChanged((IBreakPoint)sender);
		}

	}

	#region Collection Changed EventArgs
	public delegate void BreakPointCollectionChangedEventHandler(object sender, BreakPointCollectionChangedEventArgs e);

	/// <summary>
	/// Generic event argument for breakpoint collections.
	/// </summary>
	/// <remarks>
	/// It contains access to the breakpoint collection and access method to the 
	///		breakpoint which was changed.
	/// </remarks>
	public class BreakPointCollectionChangedEventArgs {
		/// <summary>
		/// Provides access functions for the changed breakpoint collection.
		/// </summary>
		public readonly BreakPointsCollection BreakPointsCollection;

		/// <summary>
		/// Provides access functions to the changed breakpoint.
		/// </summary>
		public readonly IBreakPoint BreakPoint;

		/// <summary>
		/// Creates the event argument object.
		/// </summary>
		public BreakPointCollectionChangedEventArgs(BreakPointsCollection BreakPointsCollection, IBreakPoint BreakPoint) {
			this.BreakPointsCollection = BreakPointsCollection;
			this.BreakPoint = BreakPoint;
		}

	}
	#endregion
}
