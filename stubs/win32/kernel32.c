/* STAND-IN for the Windows kernel32.dll entry points that the project P/Invokes, built to libkernel32.so
   beside the executables (Mono loads it for "kernel32.dll"). Paths have no short form here. */
#include <string.h>

int GetShortPathName(const char *longPath, char *buffer, int bufferSize)
{
    int length = (int)strlen(longPath);
    if (length + 1 > bufferSize)
        return length + 1;
    memcpy(buffer, longPath, length + 1);
    return length;
}
