namespace Debugger.ScriptingEx.Threading
{
    #region Event Handlers Interfaces
    /// <summary>
    /// EventHandler interface for the Debugging Thread
    /// </summary>
    internal delegate void DebbuggingThreadDeployedEventHandler(
        object sender,
        DebbuggingThreadDeployedEventArgs e);
    #endregion
}
