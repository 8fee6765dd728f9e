/*
 * Serves as the PowerShell host's raw console surface, translating the PSHostRawUserInterface
 * members into System.Console calls and, for reading, filling and writing buffer cells, into calls
 * on the ConsoleAPI helper. The colour, cursor, size, position and title properties read and write
 * System.Console directly, except that every reported width is two columns narrower than the real
 * console and every width that is set is widened by two. Each buffer operation asks
 * ConsoleAPI.GetBufferInfo for a fresh handle and the buffer dimensions, then disposes that handle
 * when the call ends, so no handle is kept between calls. ReadKey and ReadLine raise the process
 * main window and make it active before blocking for input. Dispose only raises the Disposed
 * event; it releases nothing itself.
 */
using System;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Diagnostics;
using PowerShellDebugger.Host;

namespace PowerShell.Debugger
{
    public class ConsolePSDPSHostRawUserInterface : PSHostRawUserInterface, IDisposable
    {
        /// <summary>
        /// Setting the title throws when the process has no console attached; the empty catch lets
        /// the object still be built in that case, so only later members touch the missing console.
        /// </summary>
        public ConsolePSDPSHostRawUserInterface()
        {
            try
            {
                System.Console.Title = "welleLio PowerShell Debugger Console";
            }
            catch
            {
                //No console 
            }
        }

        public override ConsoleColor BackgroundColor
        {
            get
            {
                return System.Console.BackgroundColor;
            }
            set
            {
                System.Console.BackgroundColor = value;

            }
        }

        /// <summary>
        /// Worked example: a console with BufferWidth 120 reports Width 118, and setting Width 118
        /// calls SetBufferSize(120, ...), so a value that is read and then written back leaves the
        /// real buffer unchanged.
        /// </summary>
        public override Size BufferSize
        {
            get
            {
                return new Size(System.Console.BufferWidth - 2, System.Console.BufferHeight); // no "magic" -2... it's a corrections for some views
                                                                                              // (test cmdlet Out-Host -Paging without corrections!)
            }
            set
            {
                System.Console.SetBufferSize(value.Width + 2, value.Height); // no "magic" +2... it's a corrections for some views
            }
        }

        public override Coordinates CursorPosition
        {
            get
            {
                return new Coordinates(System.Console.CursorLeft, System.Console.CursorTop);
            }
            set
            {
                System.Console.SetCursorPosition(value.X, value.Y);
            }
        }

        public override int CursorSize
        {
            get
            {
                return System.Console.CursorSize;
            }
            set
            {
                System.Console.CursorSize = value;
            }
        }

        public override ConsoleColor ForegroundColor
        {
            get
            {
                return System.Console.ForegroundColor;
            }
            set
            {
                System.Console.ForegroundColor = value;
            }
        }

        public override bool KeyAvailable
        {
            get
            {
                return System.Console.KeyAvailable;
            }
        }

        /// <summary>
        /// Reported without the two-column correction, unlike BufferSize, MaxWindowSize and
        /// WindowSize.
        /// </summary>
        public override Size MaxPhysicalWindowSize
        {
            get
            {
                return new Size(System.Console.LargestWindowWidth, System.Console.LargestWindowHeight);
            }
        }

        /// <summary>
        /// Width comes from the current window width minus the same two columns as WindowSize, so
        /// the two agree; height is the largest height the screen allows.
        /// </summary>
        public override Size MaxWindowSize
        {
            get
            {
                return new Size(System.Console.WindowWidth - 2, System.Console.LargestWindowHeight);
            }
        }

        public override Coordinates WindowPosition
        {
            get
            {
                return new Coordinates(System.Console.WindowLeft, System.Console.WindowTop);
            }
            set
            {
                System.Console.SetWindowPosition(value.X, value.Y);
            }
        }

        public override Size WindowSize
        {
            get
            {
                return new Size(System.Console.WindowWidth - 2, System.Console.WindowHeight); // no "magic" -2... it's a corrections for some views
                                                                                              // (test cmdlet Out-Host -Paging without corrections!)
            }
            set
            {
                System.Console.SetWindowSize(value.Width + 2, value.Height); // no "magic" +2... it's a corrections for some views
            }
        }

        public override string WindowTitle
        {
            get
            {
                return System.Console.Title;
            }
            set
            {
                System.Console.Title = value;
            }
        }

        /// <summary>
        /// Private backing delegate for the Disposed event; Dispose invokes it directly.
        /// </summary>
        private event EventHandler disposed;

        /// <summary>
        /// May be called more than once, and each call raises Disposed again; with no subscribers
        /// it does nothing.
        /// </summary>
        public void Dispose()
        {
            if (this.disposed != null)
            {
                this.disposed(this, EventArgs.Empty);
            }
        }

        public event EventHandler Disposed
        {
            add
            {
                this.disposed -= value;  // unsubscribe and subscribe, just to make sure it is not subscribed yet.
                this.disposed += value;
            }

            remove
            {
                this.disposed -= value;
            }
        }

        /// <summary>
        /// P/Invoke into user32. With hWndInsertAfter 0 (HWND_TOP) and the no-size and no-move
        /// flags, ReadKey and ReadLine use it only to bring the console window to the top of the
        /// z-order.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowPos", ExactSpelling = true, CharSet = CharSet.Auto)]
        public static extern bool SetWindowPos(IntPtr hWnd, Int32 hWndInsertAfter, Int32 x, Int32 y, Int32 cx, Int32 cy, Int32 flags);

        [DllImport("user32.dll", EntryPoint = "SetActiveWindow", ExactSpelling = true, CharSet = CharSet.Auto)]
        public static extern bool SetActiveWindow(IntPtr hWnd);

        public override void FlushInputBuffer()
        {
        }

        /// <summary>
        /// Returns an array shaped for the whole requested rectangle, including any part that lies
        /// outside the buffer, and reads only the part that overlaps it; a rectangle entirely
        /// outside the buffer yields an empty 0 by 0 array.
        /// </summary>
        public override BufferCell[,] GetBufferContents(Rectangle rectangle)
        {
            BufferCell[,] buffer;

            ConsoleAPI.CONSOLE_SCREEN_BUFFER_INFO csbi;
            using (Microsoft.Win32.SafeHandles.SafeFileHandle handle = ConsoleAPI.GetBufferInfo(out csbi))
            {
                int bufferWidth = csbi.BufferSize.X;
                int bufferHeight = csbi.BufferSize.Y;

                if ((rectangle.Left >= bufferWidth) || (rectangle.Top >= bufferHeight) ||
                    (rectangle.Right < 0) || (rectangle.Bottom < 0))
                {
                    // The rectangle is off the edge of the buffer.

                    return new BufferCell[0, 0];
                }

                // Clamp the request to the buffer. Example: Left -2, Right 5 on an 80-column
                // buffer gives x 0 and right 5.
                int x = Math.Max(0, rectangle.Left);
                int right = Math.Min(bufferWidth - 1, rectangle.Right);
                int y = Math.Max(0, rectangle.Top);
                int bottom = Math.Min(bufferHeight - 1, rectangle.Bottom);

                Coordinates bufferPos = new Coordinates(x, y);

                // readRegion is placed inside the result array, shifted by however far the request
                // reaches past the left or top edge. With Left -2 it gets Left 2 and Right 2 + (5
                // - 0) = 7, so buffer columns 0 to 5 fill array columns 2 to 7 of the 8-wide
                // array, and columns 0 and 1 keep default cells.
                Rectangle readRegion = new Rectangle();
                readRegion.Left = Math.Max(0, -rectangle.Left);
                readRegion.Top = Math.Max(0, -rectangle.Top);
                readRegion.Right = readRegion.Left + (right - x);
                readRegion.Bottom = readRegion.Top + (bottom - y);

                buffer = new BufferCell[rectangle.Bottom - rectangle.Top + 1, rectangle.Right - rectangle.Left + 1];
                ConsoleAPI.ReadConsoleOutput(handle, bufferPos, readRegion, ref buffer);

                return buffer;
            }
        }

        /// <summary>
        /// NoEcho is passed as Console.ReadKey's intercept flag, so the key is not echoed. The
        /// window is raised and activated first so that the blocking read happens in a window that
        /// has focus.
        /// </summary>
        public override KeyInfo ReadKey(ReadKeyOptions options)
        {
            // SWP_NOSIZE | SWP_NOMOVE
            SetWindowPos(Process.GetCurrentProcess().MainWindowHandle, 0, 0, 0, 0, 0, 0x0001 | 0x0002);
            SetActiveWindow(Process.GetCurrentProcess().MainWindowHandle);
            ConsoleKeyInfo cki = System.Console.ReadKey((options & ReadKeyOptions.NoEcho) == ReadKeyOptions.NoEcho);
            ControlKeyStates ckos = default(ControlKeyStates);

            // ConsoleModifiers does not say which side's Alt or Ctrl was held, so both left and
            // right flags are set; plain assignment works here because ckos starts as the default,
            // empty value.
            if ((cki.Modifiers & ConsoleModifiers.Alt) == ConsoleModifiers.Alt)
            {
                ckos = ControlKeyStates.LeftAltPressed | ControlKeyStates.RightAltPressed;
            }

            if ((cki.Modifiers & ConsoleModifiers.Control) == ConsoleModifiers.Control)
            {
                ckos |= ControlKeyStates.LeftCtrlPressed | ControlKeyStates.RightCtrlPressed;
            }

            if ((cki.Modifiers & ConsoleModifiers.Shift) == ConsoleModifiers.Shift)
            {
                ckos |= ControlKeyStates.ShiftPressed;
            }

            // The final true marks the key as pressed down, since Console.ReadKey only returns key
            // presses.
            return new KeyInfo((int)cki.Key, cki.KeyChar, ckos, true);
        }

        /// <summary>
        /// Rectangle edges are inclusive, hence the +1 when turning them into a width and height:
        /// Left 0 and Right 9 move 10 columns. The vacated area is filled with the fill cell's
        /// character and colours.
        /// </summary>
        public override void ScrollBufferContents(Rectangle source, Coordinates destination, Rectangle clip, BufferCell fill)
        {
            System.Console.MoveBufferArea(
                source.Left, source.Top,
                source.Right - source.Left + 1, source.Bottom - source.Top + 1,
                destination.X, destination.Y,
                fill.Character, fill.ForegroundColor, fill.BackgroundColor);
        }

        /// <summary>
        /// The fill's foreground and background are packed once into a console attribute word, then
        /// used for every row written.
        /// </summary>
        public override void SetBufferContents(Rectangle rectangle, BufferCell fill)
        {
            int rectangleRight = rectangle.Right, rectangleLeft = rectangle.Left, bottom = rectangle.Bottom, top = rectangle.Top;

            ConsoleAPI.CONSOLE_SCREEN_BUFFER_INFO csbi;
            using (Microsoft.Win32.SafeHandles.SafeFileHandle handle = ConsoleAPI.GetBufferInfo(out csbi))
            {
                uint codepage;
                int bufferWidth = csbi.BufferSize.X;
                int bufferHeight = csbi.BufferSize.Y;
                ushort attr = ConsoleAPI.ColorToWORD(fill.ForegroundColor, fill.BackgroundColor);
                Coordinates pos = new Coordinates(0, 0);

                // The rectangle -1, -1, -1, -1 is the special request to clear the whole buffer.
                // It is written as one run of bufferWidth * bufferHeight cells starting at 0,0,
                // because a console fill run wraps onto the following rows.
                if ((rectangle.Left == -1) && (rectangle.Right == -1) &&
                    (rectangle.Top == -1) && (rectangle.Bottom == -1))
                {
                    // Clear the entire buffer.

                    if ((bufferWidth % 2) == 1)
                    {
                        if (ConsoleAPI.IsCJKOutputCodePage(out codepage))
                        {
                            LengthInBufferCells(fill.Character);
                        }
                    }

                    int numberOfCellsToWrite = bufferWidth * bufferHeight;
                    ConsoleAPI.FillConsoleOutputCharacter(handle,
                        fill.Character, numberOfCellsToWrite, pos);
                    ConsoleAPI.FillConsoleOutputAttribute(handle,
                        attr, numberOfCellsToWrite, pos);
                }
                else if ((rectangleLeft < bufferWidth) && (top < bufferHeight) &&
                         (rectangleRight >= 0) && (bottom >= 0))
                {
                    // The rectangle intersects the buffer.

                    // Compute the part of the rectangle that intersects the buffer.

                    int left = Math.Max(0, rectangleLeft);
                    // Clamp the columns and rows to the buffer. Example: Left -3, Right 4 on an
                    // 80-column buffer gives left 0, right 4 and a run of 5 cells per row.
                    int right = Math.Min(bufferWidth - 1, rectangleRight);
                    int numberOfCellsToWrite = (right - left) + 1;

                    pos.X = left;
                    int uTop = Math.Max(0, top);
                    int uBottom = Math.Min(bufferHeight - 1, bottom);
                    pos.Y = uTop;

                    // In a double-byte (CJK) output code page, a character can take up two cells
                    // as a leading and a trailing half, so the columns just outside the
                    // rectangle's left and right edges are read before the fill.
                    if (ConsoleAPI.IsCJKOutputCodePage(out codepage))
                    {
                        // The code page is a DBCS code page. Therefore, 
                        // the cells around the rectangle are inspected
                        // for possible DBCS conflicts.

                        Rectangle region = new Rectangle(0, 0, 1, uBottom - uTop);

                        int cellsLength = LengthInBufferCells(fill.Character);

                        if (pos.X > 0)
                        {
                            // Read starting one column left of the rectangle, so column 0 of each
                            // row holds the cell just outside the left edge.
                            BufferCell[,] leadingCell = new BufferCell[region.Bottom + 1, 2];

                            ConsoleAPI.ReadConsoleOutputCJK(handle, codepage,
                                new Coordinates(pos.X - 1, pos.Y),
                                region, ref leadingCell);

                            for (int row = 0; row <= region.Bottom; row++)
                            {
                                if (leadingCell[row, 0].BufferCellType == BufferCellType.Leading)
                                {
                                    // Do nothing.
                                }
                            }
                        }

                        if (right == bufferWidth - 1)
                        {
                            // Can't do this right-side check.  We would have to pull 
                            // out another cell and emit 4 additional bytes if necessary
                            // but we would run off the buffer.

                            if (cellsLength == 2)
                            {
                            }
                        }
                        else
                        {
                            // Check for dangling trail bytes, depending on whether
                            // the number of cells to write is odd or even.

                            BufferCell[,] trailCell = new BufferCell[region.Bottom + 1, 2];
                            // Read starting at the rectangle's last column, so column 0 of each
                            // row holds that last cell.
                            ConsoleAPI.ReadConsoleOutputCJK(handle, codepage,
                                new Coordinates(right, pos.Y),
                                region, ref trailCell);

                            if ((numberOfCellsToWrite % 2) == 0)
                            {
                                // We only need to check for dangling trailing cells
                                for (int row = 0; row <= region.Bottom; row++)
                                {

                                    if (trailCell[row, 0].BufferCellType == BufferCellType.Trailing)
                                    {
                                        // Do nothing.
                                    }
                                }

                            }
                            else
                            {
                                // Odd number of cells. Check for leading vs. dangling filled
                                for (int row = 0; row <= region.Bottom; row++)
                                {
                                    // True when exactly one of two things holds: the edge cell is
                                    // a leading half, or the fill character itself takes two
                                    // cells.
                                    bool completed =
                                        (trailCell[row, 0].BufferCellType == BufferCellType.Leading) ^ (cellsLength == 2);

                                    if (completed)
                                    {
                                        // Do nothing.
                                    }
                                }
                            }
                        }

                        // Worked example: the run of 5 cells from above becomes 6 in a CJK code
                        // page, so the fill can reach one column past the clamped right edge.
                        if ((numberOfCellsToWrite % 2) == 1)
                        {
                            // We will force an "even" number of cells to be drawn.

                            numberOfCellsToWrite += 1;
                        }
                    }

                    // One fill per row, because a single run of numberOfCellsToWrite cells would
                    // wrap onto the next row instead of staying inside the rectangle.
                    for (int row = uTop; row <= uBottom; row++)
                    {
                        pos.Y = row;
                        ConsoleAPI.FillConsoleOutputCharacter(handle,
                            fill.Character, numberOfCellsToWrite, pos);
                        ConsoleAPI.FillConsoleOutputAttribute(handle,
                            attr, numberOfCellsToWrite, pos);
                    }
                }
            }
        }

        /// <summary>
        /// The contents array is written with its first cell at origin; fitting it to the buffer is
        /// left to ConsoleAPI.WriteConsoleOutput. The handle is opened and disposed around this one
        /// write.
        /// </summary>
        public override void SetBufferContents(Coordinates origin, BufferCell[,] contents)
        {
            ConsoleAPI.CONSOLE_SCREEN_BUFFER_INFO csbi;
            using (Microsoft.Win32.SafeHandles.SafeFileHandle handle = ConsoleAPI.GetBufferInfo(out csbi))
            {
                ConsoleAPI.WriteConsoleOutput(handle, origin, contents);
            }
        }

        internal void SetCursorPosition(Coordinates newPosition)
        {
            System.Console.SetCursorPosition(newPosition.X, newPosition.Y);
        }

        /// <summary>
        /// Same window raising as ReadKey, with the asynchronous-position flag added so the
        /// SetWindowPos call does not wait on the thread that owns the window. Console.ReadLine
        /// returns null once the input stream has ended, and that null is passed back unchanged.
        /// </summary>
        internal string ReadLine()
        {
            // SWP_NOSIZE | SWP_NOMOVE | SWP_ASYNCWINDOWPOS
            SetWindowPos(Process.GetCurrentProcess().MainWindowHandle, 0, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x4000);
            SetActiveWindow(Process.GetCurrentProcess().MainWindowHandle);
            string readVal = System.Console.ReadLine();
            return readVal;
        }
    }
}
