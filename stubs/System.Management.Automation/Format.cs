// STAND-IN for the cmdlet base and the Out-LineOutput pieces of Windows PowerShell that PSDConsole reaches by
// name and reflection: only what it calls. Out-LineOutput writes the text of each object it is given, a line
// each (a collection: a line per item), through the host interface given to its ConsoleLineOutput.
using System;
using System.Collections;
using System.Management.Automation;
using System.Management.Automation.Host;

namespace System.Management.Automation
{
    public abstract class PSCmdlet
    {
        protected virtual void BeginProcessing() { }
        protected virtual void ProcessRecord() { }
        protected virtual void EndProcessing() { }
    }
}

namespace Microsoft.PowerShell.Commands.Internal.Format
{
    public abstract class FrontEndCommandBase : PSCmdlet, IDisposable
    {
        public PSObject InputObject { get; set; }
        public void Dispose() { }
    }

    public class OutLineOutputCommand : FrontEndCommandBase
    {
        public object LineOutput { get; set; }

        protected override void ProcessRecord()
        {
            object value = InputObject;
            while (value is PSObject && ((PSObject)value).BaseObject != value) value = ((PSObject)value).BaseObject;
            if (value == null) return;
            ConsoleLineOutput output = (ConsoleLineOutput)LineOutput;
            if (value is IEnumerable && !(value is string))
                foreach (object item in (IEnumerable)value) output.WriteLine(item == null ? "" : item.ToString());
            else
                output.WriteLine(value.ToString());
        }
    }

    internal class TerminatingErrorContext
    {
        internal TerminatingErrorContext(object errorContext, PSCmdlet command) { }
    }

    internal class ConsoleLineOutput
    {
        private readonly PSHostUserInterface _console;

        internal ConsoleLineOutput(PSHostUserInterface hostConsole, bool paging, TerminatingErrorContext errorContext) { _console = hostConsole; }

        internal void WriteLine(string line) { _console.WriteLine(line); }
    }
}
