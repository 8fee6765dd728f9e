namespace PowerShell.Debugger
{
    /// <summary>
    /// Handles the ReadPromptResponse event signal allowing the PowerShell instance to
    /// take keypresses from the shell or the UI. 
    /// </summary>
    public delegate void ReadKeyEventHandler(object sender, ReadKeyArgs e);
}
