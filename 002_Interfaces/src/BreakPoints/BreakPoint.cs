using System;

namespace Debugger.Interfaces.BreakPoints {
	/// <summary>
	/// Represents debuggable site breakpoint.
	/// </summary>
	public class BreakPoint : IBreakPoint {
		/// <summary>
		/// Fires when the breakpoint linenumber or the activty modified. NOT WHEN THE TAG CHANGES!!!
		/// </summary>
		public event EventHandler Changed;

		/// <summary>
		/// Enabled keeps its field default of true.
		/// </summary>
		public BreakPoint(int Line) {
			this._LineNumber = Line;
		}

		public BreakPoint(int Line, bool Enabled) {
			this._LineNumber = Line;
			this._Enabled = Enabled;
		}

		protected int _LineNumber;

		/// <summary>
		/// Gets or sets the linenumber of the breakpoint.
		/// </summary>
		/// <remarks>
		/// Setting this property to any value will result in firing the Changed event(if lines differ).
		/// </remarks>
		public int LineNumber {
			get {
				return _LineNumber;
			}
			set {
				// Assigning the current value does nothing, so Changed fires only on a real
				// change.
				if (this._LineNumber != value) {
					this._LineNumber = value;
					this.Fire_OnChanged();
				}
			}
		}

		protected bool _Enabled = true;

		/// <summary>
		/// Gets or sets the activity of the breakpoint.
		/// </summary>
		/// <remarks>
		/// Setting this property to any value will result in firing the Changed event(if Enabled differ).
		/// </remarks>
		public bool Enabled {
			get {
				return _Enabled;
			}
			set {
				if (value != this._Enabled) {
					this._Enabled = value;
					this.Fire_OnChanged();
				}
			}
		}

		protected object _Tag;

		/// <summary>
		/// Gets or sets the object tag and store anything here.
		/// </summary>
		/// <remarks>
		/// Setting this property will NOT result in firing the OnChanged event.
		/// </remarks>
		public object Tag {
			get {
				return _Tag;
			}
			set {
				this._Tag = value;
			}
		}

		#region Events
		/// <summary>
		/// Handlers run synchronously inside the setter that changed the value, before it returns.
		/// </summary>
		protected void Fire_OnChanged() {
			if (Changed != null) {
				Changed(this, EventArgs.Empty);
			}
		}
		#endregion
	}
}
