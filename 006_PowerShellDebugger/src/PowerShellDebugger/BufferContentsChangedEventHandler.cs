namespace PowerShell.Debugger
{
    /// <summary>
    /// Handles the SetBufferContents event signal to allow the PowerShell instance
    /// to write to the host shell's output.
    /// </summary>
    public delegate void BufferContentsChangedEventHandler(object sender, BufferContentsChangedArgs e);
}
