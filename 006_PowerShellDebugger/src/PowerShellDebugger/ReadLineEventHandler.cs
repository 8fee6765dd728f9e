/*
 * Declares the handler signature for line-input events carrying ReadLineArgs.
 */
using System.Management.Automation.Runspaces;

namespace PowerShell.Debugger
{
    public delegate void ReadLineEventHandler(object sender, ReadLineArgs e);
}
