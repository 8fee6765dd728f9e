/*
 * Implements an in-memory PowerShell raw console. A lazily built grid of BufferCells stands in for
 * the screen, while cursor and window values are plain fields. Writes and color resets update the
 * grid and raise BufferContentsChanged with the touched rectangle, or with -1 in every coordinate
 * after whole-buffer operations. ReadKey and ReadLine raise their events with an args object, then
 * block until the subscriber calls Resume on it or the StopWaitAndExit handle reached through
 * PSDebugger is signaled; in that case a HiddenException ends the read.
 */
using System;
using System.Management.Automation.Host;

namespace PowerShell.Debugger
{
	public class PSDPSHostRawUserInterface : PSHostRawUserInterface, IDisposable
	{
		/// <summary>
		/// Provides the StopWaitAndExit handle that blocking reads wait on whenever a read
		/// subscriber is present.
		/// </summary>
		internal PSDebugger PSDebugger;
		
		public PSDPSHostRawUserInterface ()
		{
		}
		
		private ConsoleColor backgroundColor = ConsoleColor.DarkMagenta;
		public override ConsoleColor BackgroundColor 
		{
			get
			{
				return backgroundColor;
			}
			set
			{
				backgroundColor = value;
			}
		}
		
		/// <summary>
		/// The default buffer is 120 columns by 3000 rows, and the grid is sized from this value on
		/// first use.
		/// </summary>
		private Size bufferSize = new Size(120, 3000);
		public override Size BufferSize 
		{
			get
			{
				return bufferSize;
			}
			set
			{
				bufferSize = value;
			}
		}
		
		private Coordinates cursorPosition;
		public override Coordinates CursorPosition 
		{
			get
			{
				return cursorPosition;
			}
			set
			{
				cursorPosition = value;
				FireCursorAppearanceChanged();
			}
		}
		
		private int cursorSize = 25;
		public override int CursorSize 
		{
			get
			{
				return cursorSize;
			}
			set
			{
				// Clamped to 0..100, so 150 becomes 100 and -5 becomes 0; listeners are told the
				// cursor changed.
				cursorSize = Math.Max(Math.Min(value, 100), 0);
				FireCursorAppearanceChanged();
			}
		}
		
		private ConsoleColor foregroundColor = ConsoleColor.DarkYellow;
		public override ConsoleColor ForegroundColor 
		{
			get
			{
				return foregroundColor;
			}
			set
			{
				foregroundColor = value;
			}
		}
		
		private BufferCell[,] cells;
		private BufferCell[,] Cells
		{
		 	get
		 	{
		 		// Created on first access with the current buffer size and colors, and kept until
		 		// Dispose clears it. Later BufferSize changes do not resize it, so the methods
		 		// below check bounds against the array itself. It is indexed [row, column].
		 		if(this.cells == null)
		 		{
		 			this.cells = NewBufferCellArray(bufferSize.Width, bufferSize.Height, new BufferCell(' ', this.ForegroundColor, this.BackgroundColor, BufferCellType.Complete));
		 		}
		 		
		 		return this.cells;
		 	}
		}
		
		private Size windowSize = new Size(120, 50);
		public override Size WindowSize 
		{
			get
			{
				return windowSize;
			}
			set
			{
				windowSize  = value;
			}
		}
		
		private String windowTitle = "welleLio Console";
		public override String WindowTitle 
		{
			get
			{
				return windowTitle;
			}
			set
			{
				windowTitle = value;
			}
		}
		
		private Coordinates windowPosition;
		public override Coordinates WindowPosition 
		{
			get
			{
				return windowPosition;
			}
			set
			{
				windowPosition = value;
			}
		}
		
		private event BufferContentsChangedEventHandler bufferContentsChanged;
		internal event BufferContentsChangedEventHandler BufferContentsChanged
		{
			add
			{
				// Removing before adding keeps a delegate from being registered twice; every event
				// here follows this pattern.
				bufferContentsChanged -= value;
				bufferContentsChanged += value;
			}
			
			remove
			{
				bufferContentsChanged -= value;
			}
		}
		private void FireBufferContentsChanged(Rectangle rect)
		{
			if(bufferContentsChanged != null)
			{
				bufferContentsChanged(this, new BufferContentsChangedArgs(rect));
			}
		}
		
		private event EventHandler cursorAppearanceChanged;
		internal event EventHandler CursorAppearanceChanged
		{
			add
			{
				cursorAppearanceChanged -= value;
				cursorAppearanceChanged += value;
			}
			
			remove
			{
				cursorAppearanceChanged -= value;
			}
		}
		private void FireCursorAppearanceChanged()
		{
			if(cursorAppearanceChanged != null)
			{
				cursorAppearanceChanged(this, EventArgs.Empty);
			}
		}
		
		private event ReadKeyEventHandler readKeyHandler;
		internal event ReadKeyEventHandler ReadKeyHandler
		{
			add
			{
				readKeyHandler -= value;
				readKeyHandler += value;
			}
			
			remove
			{
				readKeyHandler -= value;
			}
		}
		/// <summary>
		/// Blocks until the subscriber sets KeyInfo and calls Resume, then returns that key. If the
		/// stop handle wins, HiddenException unwinds the read. With no subscriber, it returns an
		/// empty KeyInfo at once.
		/// </summary>
		private KeyInfo FireReadKeyHandler(ReadKeyOptions options)
		{
			if(readKeyHandler != null)
			{
				ReadKeyArgs readKeyArgs = new ReadKeyArgs(options);
				readKeyHandler(this, readKeyArgs);
				if(readKeyArgs.Wait(PSDebugger.StopWaitAndExit)) 
				{
					return readKeyArgs.KeyInfo;
				}
				else
				{
					throw new PowerShellDebugger.HiddenException();
				}
			}
			else
			{
				return new KeyInfo(0, '\0', 0, false);
			}
		}
		
		private event ReadLineEventHandler readLineHandler;
		internal event ReadLineEventHandler ReadLineHandler
		{
			add
			{
				readLineHandler -= value;
				readLineHandler += value;
			}
			
			remove
			{
				readLineHandler -= value;
			}
		}
		/// <summary>
		/// Same handshake as FireReadKeyHandler, with the current cursor position as the line's
		/// start. With no subscriber, the result is an empty string.
		/// </summary>
		private String FireReadLineHandler()
		{
			if(readLineHandler != null)
			{
				ReadLineArgs readLineArgs = new ReadLineArgs(this.CursorPosition);
				readLineHandler(this, readLineArgs);
				if(readLineArgs.Wait(PSDebugger.StopWaitAndExit)) 
				{
					return readLineArgs.ReadedLine;
				}
				else
				{
					throw new PowerShellDebugger.HiddenException();
				}
			}
			else
			{
				return String.Empty;
			}
		}
		
		public override bool KeyAvailable 
		{
			get
			{
				// Keys arrive only through the ReadKeyHandler handshake.
				return false;
			}
		}
		
		public override Size MaxPhysicalWindowSize 
		{
			get
			{
				return new Size(160, 78);
			}
		}
		
		public override Size MaxWindowSize 
		{
			get
			{
				return new Size(120, 78);
			}
		}
		
		public override void FlushInputBuffer()
		{
			// Nothing is flushed; listeners only get the whole-buffer notification.
			FireBufferContentsChanged(new Rectangle(-1, -1, -1, -1));
		}
		
		/// <summary>
		/// Edges at or below zero clamp to 0, and the result is sized inclusively. Cells outside
		/// the stored grid stay blank spaces in the current colors. For example, (-1,-1,-1,-1)
		/// becomes (0,0,0,0) and returns a 1×1 array holding cell [0,0].
		/// </summary>
		public override BufferCell[,] GetBufferContents(Rectangle rectangle)
		{
			if(rectangle.Left <= 0)
			{
				rectangle.Left = 0;
			}
			
			if(rectangle.Top <= 0)
			{
				rectangle.Top = 0;
			}
			
			if(rectangle.Right <= 0)
			{
				rectangle.Right = 0;
			}
			
			if(rectangle.Bottom <= 0)
			{
				rectangle.Bottom = 0;
			}
			
			BufferCell[,] bufferCells = NewBufferCellArray(rectangle.Right - rectangle.Left + 1, rectangle.Bottom - rectangle.Top + 1, new BufferCell(' ', this.ForegroundColor, this.BackgroundColor, BufferCellType.Complete));
			// xTargetArray counts result rows and xSourceArray counts result columns.
			int xTargetArray = 0;
			for(int y = rectangle.Top; y <= rectangle.Bottom; y++)
			{
				int xSourceArray = 0;
				for(int x = rectangle.Left; x <= rectangle.Right; x++)
				{
					if(Cells.GetUpperBound(0) >= y)
					{
						if((Cells.GetUpperBound(1) >= x))
						{
							bufferCells[xTargetArray, xSourceArray].BufferCellType = Cells[y, x].BufferCellType;
							bufferCells[xTargetArray, xSourceArray].BackgroundColor = Cells[y, x].BackgroundColor;
							bufferCells[xTargetArray, xSourceArray].ForegroundColor = Cells[y, x].ForegroundColor;
							bufferCells[xTargetArray, xSourceArray].Character = Cells[y, x].Character;
						}
					}
					xSourceArray++;
				}
				xTargetArray++;
			}
			return bufferCells;
		}
		
		public override KeyInfo ReadKey(ReadKeyOptions options)
		{
			return FireReadKeyHandler(options);
		}
		
		/// <summary>
		/// Wraps an X past the buffer width into later rows: with width 120, (250, 3) becomes (10,
		/// 5). It writes the field directly, so CursorAppearanceChanged is not raised.
		/// </summary>
		internal void SetCursorPosition(Coordinates newPosition)
		{
			if(newPosition.X >= this.BufferSize.Width)
			{
				newPosition.Y = newPosition.Y + newPosition.X / this.BufferSize.Width;
				newPosition.X = newPosition.X % this.BufferSize.Width;
			}
			this.cursorPosition = newPosition;
		}
		
		internal string ReadLine()
		{
			return FireReadLineHandler();
		}
		
		public override void ScrollBufferContents(Rectangle source, Coordinates destination, Rectangle clip, BufferCell fill)
		{
			// No cells move; listeners only get the whole-buffer notification.
			FireBufferContentsChanged(new Rectangle(-1, -1, -1, -1));
		}
		
		/// <summary>
		/// A -1 edge means the buffer edge. Left and top become 0; right becomes Left + Width and
		/// bottom becomes Top + Height, one past the last index, so the bound checks skip that
		/// extra column and row. Listeners receive the normalized rectangle.
		/// </summary>
		public override void SetBufferContents(Rectangle rectangle, BufferCell fill)
		{
			rectangle.Left = ((rectangle.Left == -1) ? 0 : rectangle.Left);
			rectangle.Top = ((rectangle.Top == -1) ? 0 : rectangle.Top);
			rectangle.Right = ((rectangle.Right == -1) ? rectangle.Left + this.BufferSize.Width : rectangle.Right);
			rectangle.Bottom = ((rectangle.Bottom == -1) ? rectangle.Top + this.BufferSize.Height : rectangle.Bottom);
			for(int y = rectangle.Top; y <= rectangle.Bottom; y++)
			{
				for(int x = rectangle.Left; x <= rectangle.Right; x++)
				{
					if(Cells.GetUpperBound(0) >= y)
					{
						if((Cells.GetUpperBound(1) >= x))
						{
							// BufferCell is a struct, so the copy is changed and then written
							// back.
							BufferCell cell = Cells[y, x];
							cell.BackgroundColor = fill.BackgroundColor;
							cell.ForegroundColor = fill.ForegroundColor;
							cell.Character = fill.Character;
							cell.BufferCellType = fill.BufferCellType;
							Cells[y, x] = cell;
						}
					}
				}
			}
			FireBufferContentsChanged(rectangle);
		}
		
		/// <summary>
		/// Places contents with its [0,0] at origin. loadingPoint advances through the source even
		/// when a target cell is off-grid and skipped, and a failing cell is ignored. The reported
		/// rectangle adds one to each far edge: origin (2,3) with 2 rows of 4 cells gives
		/// (2,3,6,5).
		/// </summary>
		public override void SetBufferContents(Coordinates origin, BufferCell[,] contents)
		{
			Coordinates loadingPoint = new Coordinates(0, 0);
			for(int y = origin.Y; y <= (origin.Y + contents.GetUpperBound(0)); y++)
			{
				for(int x = origin.X; x <= (origin.X + contents.GetUpperBound(1)); x++)
				{
					if(y >= Cells.GetLowerBound(0) && x >= Cells.GetLowerBound(1) && Cells.GetUpperBound(0) >= y && Cells.GetUpperBound(1) >= x)
					{
						try
						{
							BufferCell cell = Cells[y, x];
							cell.BackgroundColor = contents[loadingPoint.Y, loadingPoint.X].BackgroundColor;
							cell.ForegroundColor = contents[loadingPoint.Y, loadingPoint.X].ForegroundColor;
							cell.Character = contents[loadingPoint.Y, loadingPoint.X].Character;
							cell.BufferCellType = contents[loadingPoint.Y, loadingPoint.X].BufferCellType;
							Cells[y, x] = cell;
						}
						catch
						{
						}
					}
					loadingPoint.X += 1;
				}
				loadingPoint.Y += 1;
				loadingPoint.X = 0;
			}
			FireBufferContentsChanged(new Rectangle(origin.X, origin.Y, origin.X + contents.GetUpperBound(1) + 1, origin.Y + contents.GetUpperBound(0) + 1));
		}
		
		/// <summary>
		/// Recolors every cell to the current colors while keeping the characters. Indexing a
		/// BufferCell[,] yields a variable, so the fields change in place.
		/// </summary>
		internal void ResetCellColors()
		{
			for(int y = 0; y <= Cells.GetUpperBound(0); y++)
			{
				for(int x = 0; x <= Cells.GetUpperBound(1); x++)
				{
					Cells[y, x].ForegroundColor = this.ForegroundColor;
					Cells[y, x].BackgroundColor = this.BackgroundColor;
				}
			}
			FireBufferContentsChanged(new Rectangle(-1, -1, -1, -1));
		}
		
		private event EventHandler disposed;
		public event EventHandler Disposed
		{
			add
			{
				disposed -= value;
				disposed += value;
			}
			
			remove
			{
				disposed -= value;
			}
		}
		/// <summary>
		/// Subscribers hear Disposed before the grid is dropped; a later Cells access builds a new
		/// blank grid.
		/// </summary>
		public void Dispose()
		{
			if(this.disposed != null)
			{
				this.disposed(this, EventArgs.Empty);
			}
			this.cells = null;
		}
	}
}
