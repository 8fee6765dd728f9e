using System;
using System.Collections.Generic;
using System.Collections;
using Debugger.Common;

namespace PowerShellDebugger
{
	/// <summary>
	/// Breakpoint location
	/// </summary>
	[Serializable]
	public class BreakpointLocation : IComparable, IBreakpointLocation
	{
		/// <summary>
		/// Character index, length and line number
		/// </summary>
		private int charIndex, length, lineNumber;

		/// <summary>
		/// Is breakpoint Enabled
		/// </summary>
		private bool enabled = true;

		/// <summary>
		/// Initializes a new instance of the <see cref="BreakpointLocation"/>
		/// </summary>
		/// <param name="line">Line number</param>
		/// <param name="script">Script text</param>
		internal BreakpointLocation(int line, string script)
		{
			// line is a zero-based index into the script's lines. It is stored even when the
			// script is null, the line is negative or the line is past the end; charIndex and
			// length then stay 0 except as noted below.
			this.lineNumber = line;

			if (script != null && line >= 0)
			{
				// Only Environment.NewLine splits lines, so text with other line endings is one
				// line. StringSplitOptions.None keeps empty lines so indexes stay aligned.
				string[] lines = script.Split(new string[] { Environment.NewLine },
					StringSplitOptions.None);

				if (line < lines.Length)
				{
					// Length counts the trailing newline, even on the last line. Example: line
					// "abc" with a two-character newline gives 3 + 2 = 5. A line past the end
					// leaves length at 0.
					this.length = lines[line].Length + Environment.NewLine.Length; 
				}

				int newLineLength = Environment.NewLine.Length;
				this.charIndex = 0;

				for (int i = 0; i < line && i < lines.Length; i++)
				{
					this.charIndex += lines[i].Length + newLineLength;
				}
			}
		}

		/// <summary>
		/// Gets character index
		/// </summary>
		public int CharIndex
		{
			get {return this.charIndex;}
		}

		/// <summary>
		/// Gets length of the breakpoint
		/// </summary>
		public int Length
		{
			get { return this.length; }
		}

		/// <summary>
		/// Gets line number where breakpoint is defined
		/// </summary>
		public int LineNumber
		{
			get { return this.lineNumber; }
		}

		/// <summary>
		/// Gets or sets whether this breakpoint location is enabled
		/// </summary>
		public bool Enabled
		{
			get
			{
				return this.enabled;
			}
			set
			{
				this.enabled = value;
			}
		}

		/// <summary>
		/// Compares the current instance with another object of the same type.
		/// </summary>
		/// <param name="obj">An object to compare with this instance.</param>
		/// <returns>
		/// A 32-bit signed integer that indicates the relative order
		/// of the comparands.
		/// 
		/// The return value has these meanings:
		/// Value Meaning Less than zero This instance is less than obj.Zero
		/// This instance is equal to obj.Greater than zero
		/// This instance is greater than obj. 
		/// </returns>
		public int CompareTo(object obj)
		{
			// Only the line number is compared. Anything that is not a BreakpointLocation, null
			// included, makes this instance compare as smaller.
			int result = -1;

			if (obj is BreakpointLocation)
			{
				result = this.LineNumber.CompareTo((obj as BreakpointLocation).LineNumber);
			}

			return result;
		}
		#region BreakpointLocationComparer class

		/// <summary>
		/// Breakpoint location comparer
		/// </summary>
		public class BreakpointLocationComparer : IComparer<IBreakpointLocation>
		{
			/// <summary>
			/// Compares two objects that implement <see cref="IBreakpointLocation"/>. 
			/// </summary>
			/// <param name="x">The first object to compare.</param>
			/// <param name="y">The second object to compare.</param>
			/// <returns>
			/// A signed integer that indicates the relative values of x and y, as shown
			/// in the following table. Value Meaning Less than zero x is less than y 
			/// Zero x equals y. Greater than zero x is greater than y. 
			/// </returns>
			public int Compare(IBreakpointLocation x, IBreakpointLocation y)
			{
				// Null sorts before any non-null location, and two nulls compare equal.
				if ((x == null) || (y == null))
				{
					if (x != null && y == null)
					{
						return 1;
					}
					else if (y != null)
					{
						return -1;
					}
					else
					{
						return 0;
					}
				}

				// Locations on the same line compare equal regardless of CharIndex or Enabled.
				return x.LineNumber.CompareTo(y.LineNumber);
			}
		}
		#endregion
	}
}
