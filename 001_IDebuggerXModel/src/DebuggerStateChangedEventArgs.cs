/*
 * Event data for debugger state events that carries no fields; Empty is one shared instance to
 * reuse.
 */
using System;

namespace Debugger.Common
{
    [Serializable]
    public class DebuggerStateChangedEventArgs : EventArgs
    {
        public static readonly DebuggerStateChangedEventArgs Empty = new DebuggerStateChangedEventArgs();
    }
}
