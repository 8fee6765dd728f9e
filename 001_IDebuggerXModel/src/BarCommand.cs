/*
 * Lists the commands IDebugger.ProcessCommand takes; two members are aliases that reuse existing
 * values.
 */
using System;

namespace Debugger.Common
{
    [Serializable]
    public enum BarCommand
    {
        ActiveDebugger,
        Active,
        StepInto,
        StepOut,
        StepOver,
        Continue,
        StopDebugging,
        Start,
        StartWithoutDebug,
        Restart,
        Break,
        /// <summary>
        /// Resume has the same value as Continue, and Stop the same as StopDebugging, so a switch
        /// cannot have case labels for both names.
        /// </summary>
        Resume = Continue,
        Stop = StopDebugging,
    }
}
