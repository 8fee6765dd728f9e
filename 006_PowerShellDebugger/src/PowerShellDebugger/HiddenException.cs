/*
 * Exception wrapper whose second constructor reuses the given exception's message and keeps that
 * exception as InnerException.
 */
using System;

namespace PowerShellDebugger
{
    public class HiddenException : Exception
    {
        public HiddenException()
        {
        }

        public HiddenException(Exception ex)
            : base(ex.Message, ex)
        {

        }
    }
}
