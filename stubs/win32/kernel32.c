/* STAND-IN for the Windows kernel32.dll entry points that the project P/Invokes, built to libkernel32.so
   beside the executables (Mono loads it for "kernel32.dll"). Paths have no short form here. The console
   buffer is a plain one in memory, of the terminal's size; filling all of it with blanks clears the terminal. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

typedef struct { short X, Y; } COORD;
typedef struct { short Left, Top, Right, Bottom; } SMALL_RECT;
typedef struct { COORD BufferSize, CursorPosition; unsigned short Attributes; SMALL_RECT WindowRect; COORD MaxWindowSize; } CONSOLE_SCREEN_BUFFER_INFO;
typedef struct { unsigned short Char, Attributes; } CHAR_INFO;

static CHAR_INFO *cells;
static int width, height;

int GetShortPathName(const char *longPath, char *buffer, int bufferSize)
{
    int length = (int)strlen(longPath);
    if (length + 1 > bufferSize)
        return length + 1;
    memcpy(buffer, longPath, length + 1);
    return length;
}

static void Screen(void)
{
    struct winsize size;
    if (cells)
        return;
    width = 80;
    height = 25;
    if (ioctl(STDOUT_FILENO, TIOCGWINSZ, &size) == 0 && size.ws_col > 0 && size.ws_row > 0) {
        width = size.ws_col;
        height = size.ws_row;
    }
    cells = calloc((size_t)width * height, sizeof(CHAR_INFO));
    for (int i = 0; i < width * height; i++) {
        cells[i].Char = ' ';
        cells[i].Attributes = 7;
    }
}

void *GetStdHandle(int stdHandle)
{
    return (void *)(long)(stdHandle < 0 ? -stdHandle : stdHandle);
}

unsigned int GetConsoleOutputCP(void)
{
    return 65001;
}

int GetConsoleScreenBufferInfo(void *handle, CONSOLE_SCREEN_BUFFER_INFO *info)
{
    Screen();
    memset(info, 0, sizeof(*info));
    info->BufferSize.X = info->MaxWindowSize.X = (short)width;
    info->BufferSize.Y = info->MaxWindowSize.Y = (short)height;
    info->Attributes = 7;
    info->WindowRect.Right = (short)(width - 1);
    info->WindowRect.Bottom = (short)(height - 1);
    return 1;
}

/* Copies between the buffer's region and a size.X by size.Y array of cells, starting at its cell coord. */
static int Copy(CHAR_INFO *array, COORD size, COORD coord, SMALL_RECT *region, int toBuffer)
{
    Screen();
    for (int y = region->Top; y <= region->Bottom && y < height; y++)
        for (int x = region->Left; x <= region->Right && x < width; x++) {
            int ax = coord.X + x - region->Left, ay = coord.Y + y - region->Top;
            if (x < 0 || y < 0 || ax >= size.X || ay >= size.Y)
                continue;
            if (toBuffer)
                cells[y * width + x] = array[ay * size.X + ax];
            else
                array[ay * size.X + ax] = cells[y * width + x];
        }
    return 1;
}

int ReadConsoleOutputW(void *handle, CHAR_INFO *buffer, COORD size, COORD coord, SMALL_RECT *region)
{
    return Copy(buffer, size, coord, region, 0);
}

int WriteConsoleOutputW(void *handle, CHAR_INFO *buffer, COORD size, COORD coord, SMALL_RECT *region)
{
    return Copy(buffer, size, coord, region, 1);
}

static int Fill(int character, int attribute, int length, COORD at, int *written)
{
    int start = at.Y * width + at.X, count = 0;
    Screen();
    for (int i = start; i < start + length && i < width * height; i++, count++) {
        if (character >= 0)
            cells[i].Char = (unsigned short)character;
        if (attribute >= 0)
            cells[i].Attributes = (unsigned short)attribute;
    }
    *written = count;
    if (character == ' ' && start == 0 && length >= width * height) {
        fputs("\033[2J\033[H", stdout);
        fflush(stdout);
    }
    return 1;
}

int FillConsoleOutputCharacterW(void *handle, unsigned short character, int length, COORD at, int *written)
{
    return Fill(character, -1, length, at, written);
}

int FillConsoleOutputAttribute(void *handle, unsigned short attribute, int length, COORD at, int *written)
{
    return Fill(-1, attribute, length, at, written);
}
