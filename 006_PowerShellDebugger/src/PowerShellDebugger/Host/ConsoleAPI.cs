/*
 * Wraps kernel32 console buffer calls for the PowerShell host's raw UI: GetBufferInfo supplies the
 * standard output handle and buffer info, and callers then pass that handle to the read, write and
 * fill calls. Reads and writes convert between BufferCell arrays and flat row-major CHAR_INFO
 * arrays. Colors are packed into the attribute word with the background in the high nibble and the
 * foreground in the low one. The handle is not owned, so disposing it leaves standard output open.
 */
using System;
using System.Management.Automation.Host;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace PowerShellDebugger.Host
{
    /// <summary>
    /// The Windows console buffer calls that ConsolePSDPSHostRawUserInterface uses (kernel32).
    /// </summary>
    internal static class ConsoleAPI
    {
        [StructLayout(LayoutKind.Sequential)]
        internal struct COORD
        {
            internal short X;
            internal short Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct SMALL_RECT
        {
            internal short Left;
            internal short Top;
            internal short Right;
            internal short Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct CONSOLE_SCREEN_BUFFER_INFO
        {
            internal COORD BufferSize;
            internal COORD CursorPosition;
            internal ushort Attributes;
            internal SMALL_RECT WindowRect;
            internal COORD MaxWindowSize;
        }

        /// <summary>
        /// CharSet.Unicode makes the char field marshal as two bytes to match the W entry points;
        /// with the default Ansi charset it would marshal as one byte and shift Attributes out of
        /// place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CHAR_INFO
        {
            internal char UnicodeChar;
            internal ushort Attributes;
        }

        private const int STD_OUTPUT_HANDLE = -11;
        /// <summary>
        /// Attribute bits that mark a cell as the first or second half of a double-width character;
        /// ReadConsoleOutputCJK turns them into BufferCellType.
        /// </summary>
        private const ushort COMMON_LVB_LEADING_BYTE = 0x100;
        private const ushort COMMON_LVB_TRAILING_BYTE = 0x200;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetConsoleScreenBufferInfo(SafeFileHandle hConsoleOutput, out CONSOLE_SCREEN_BUFFER_INFO info);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "ReadConsoleOutputW")]
        private static extern bool ReadConsoleOutputNative(SafeFileHandle hConsoleOutput, [Out] CHAR_INFO[] buffer, COORD bufferSize, COORD bufferCoord, ref SMALL_RECT readRegion);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WriteConsoleOutputW")]
        private static extern bool WriteConsoleOutputNative(SafeFileHandle hConsoleOutput, CHAR_INFO[] buffer, COORD bufferSize, COORD bufferCoord, ref SMALL_RECT writeRegion);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "FillConsoleOutputCharacterW")]
        private static extern bool FillConsoleOutputCharacterNative(SafeFileHandle hConsoleOutput, char character, int length, COORD writeCoord, out int written);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FillConsoleOutputAttribute(SafeFileHandle hConsoleOutput, ushort attribute, int length, COORD writeCoord, out int written);

        [DllImport("kernel32.dll")]
        private static extern uint GetConsoleOutputCP();

        /// <summary>
        /// Casts to short without a check, so 40000 becomes -25536; callers must keep coordinates
        /// within the short range.
        /// </summary>
        private static COORD Coord(int x, int y)
        {
            COORD c;
            c.X = (short)x;
            c.Y = (short)y;
            return c;
        }

        /// <summary>The console's output buffer, and its size and cursor.</summary>
        internal static SafeFileHandle GetBufferInfo(out CONSOLE_SCREEN_BUFFER_INFO csbi)
        {
            SafeFileHandle handle = new SafeFileHandle(GetStdHandle(STD_OUTPUT_HANDLE), false);
            if (!GetConsoleScreenBufferInfo(handle, out csbi))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            return handle;
        }

        internal static ushort ColorToWORD(ConsoleColor foreground, ConsoleColor background)
        {
            // Example: Yellow (14) on DarkBlue (1) gives (1 << 4) | 14 = 0x1E. ConsoleColor's
            // values 0 to 15 line up with the console's color nibbles.
            return (ushort)(((int)background << 4) | (int)foreground);
        }

        internal static bool IsCJKOutputCodePage(out uint codePage)
        {
            codePage = GetConsoleOutputCP();
            return codePage == 932 || codePage == 936 || codePage == 949 || codePage == 950;
        }

        /// <summary>Reads the cells of region (relative to the buffer position origin) into contents.</summary>
        internal static void ReadConsoleOutput(SafeFileHandle handle, Coordinates origin, Rectangle region, ref BufferCell[,] contents)
        {
            ReadConsoleOutputCJK(handle, 0, origin, region, ref contents);
        }

        internal static void ReadConsoleOutputCJK(SafeFileHandle handle, uint codePage, Coordinates origin, Rectangle region, ref BufferCell[,] contents)
        {
            // Region bounds are inclusive: Left 2 and Right 5 give a width of 4.
            int width = region.Right - region.Left + 1, height = region.Bottom - region.Top + 1;
            CHAR_INFO[] cells = new CHAR_INFO[width * height];
            SMALL_RECT read;
            // Region sets only the size and where cells land in contents; the buffer cells read
            // start at origin. Example: origin (10, 3) and region (0, 0)-(79, 1) read buffer
            // columns 10 to 89 of rows 3 and 4 into contents rows 0 and 1.
            read.Left = (short)origin.X;
            read.Top = (short)origin.Y;
            read.Right = (short)(origin.X + width - 1);
            read.Bottom = (short)(origin.Y + height - 1);
            // A buffer size of width by height with target (0, 0) makes the native call fill cells
            // row by row from index 0, which matches the y * width + x indexing below; the call
            // may shrink read to the part that lies inside the buffer.
            if (!ReadConsoleOutputNative(handle, cells, Coord(width, height), Coord(0, 0), ref read))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    CHAR_INFO cell = cells[y * width + x];
                    BufferCellType type = (cell.Attributes & COMMON_LVB_LEADING_BYTE) != 0 ? BufferCellType.Leading
                        : (cell.Attributes & COMMON_LVB_TRAILING_BYTE) != 0 ? BufferCellType.Trailing : BufferCellType.Complete;
                    // This is the inverse of ColorToWORD: bits 0 to 3 give the foreground, bits 4
                    // to 7 the background, and higher flag bits are dropped. contents must reach
                    // row region.Bottom and column region.Right, or this throws
                    // IndexOutOfRangeException.
                    contents[region.Top + y, region.Left + x] = new BufferCell(cell.UnicodeChar, (ConsoleColor)(cell.Attributes & 0xF), (ConsoleColor)((cell.Attributes >> 4) & 0xF), type);
                }
            }
        }

        internal static void WriteConsoleOutput(SafeFileHandle handle, Coordinates origin, BufferCell[,] contents)
        {
            // Dimension 0 is rows and dimension 1 is columns; the whole array is written with its
            // top-left cell at origin.
            int height = contents.GetLength(0), width = contents.GetLength(1);
            CHAR_INFO[] cells = new CHAR_INFO[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Only the character and colors are copied: the cell type is not turned into
                    // leading or trailing flags.
                    cells[y * width + x].UnicodeChar = contents[y, x].Character;
                    cells[y * width + x].Attributes = ColorToWORD(contents[y, x].ForegroundColor, contents[y, x].BackgroundColor);
                }
            }
            SMALL_RECT write;
            write.Left = (short)origin.X;
            write.Top = (short)origin.Y;
            write.Right = (short)(origin.X + width - 1);
            write.Bottom = (short)(origin.Y + height - 1);
            WriteConsoleOutputNative(handle, cells, Coord(width, height), Coord(0, 0), ref write);
        }

        /// <summary>
        /// Writes numberToWrite consecutive cells from origin, continuing onto the following rows
        /// when one row runs out; FillConsoleOutputAttribute below covers cells the same way.
        /// </summary>
        internal static void FillConsoleOutputCharacter(SafeFileHandle handle, char character, int numberToWrite, Coordinates origin)
        {
            int written;
            FillConsoleOutputCharacterNative(handle, character, numberToWrite, Coord(origin.X, origin.Y), out written);
        }

        internal static void FillConsoleOutputAttribute(SafeFileHandle handle, ushort attribute, int numberToWrite, Coordinates origin)
        {
            int written;
            FillConsoleOutputAttribute(handle, attribute, numberToWrite, Coord(origin.X, origin.Y), out written);
        }
    }
}
