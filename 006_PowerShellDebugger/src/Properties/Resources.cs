namespace PowerShellDebugger.Properties
{
    /// <summary>
    /// Scripts the debugger runs.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Runs before the debugged script, in the same pipeline: every statement is then reported to the host's WriteDebugLine.
        /// </summary>
        internal static string startScript
        {
            get { return "Set-PSDebug -Trace 1"; }
        }
    }
}
