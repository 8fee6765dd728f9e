namespace PowerShellDebugger
{
    using System;
    using System.IO;
    using System.Windows.Forms;
    using Debugger.Common;
    using PowerShell.Debugger;

    /// <summary>
    /// The test harness: mono TestHarness.exe script.ps1 opens a window whose PSDConsole shows the debug session of the script.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.Run(CreateForm(Path.GetFullPath(args[0])));
        }

        /// <summary>
        /// A form holding a PSDConsole joined to a PSDebugger of the script; debugging starts when the form is shown
        /// </summary>
        internal static Form CreateForm(string fileName)
        {
            Form form = new Form();
            form.Text = "welleLio PowerShell Debugger Console - " + Path.GetFileName(fileName);
            PSDConsole console = new PSDConsole();
            form.ClientSize = console.Size;
            console.Dock = DockStyle.Fill;
            // a console's cells: the control measures one character for all
            console.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 10);
            form.Controls.Add(console);

            // the events come on the debugger's threads: PSDConsole hands its own work to the window's thread
            PSDebugger debugger = new PSDebugger(null);
            debugger.SourceFile = fileName;
            debugger.GetSource += delegate(IDebugger sender, out string source) { source = File.ReadAllText(fileName); };
            // once the window is closed its console is disposed: what the session still writes goes nowhere
            bool closed = false;
            form.FormClosed += delegate { lock (form) { closed = true; } };
            debugger.WriteToOutPut += delegate(object sender, System.Collections.Generic.List<object> data)
            {
                foreach (object de in data)
                {
                    lock (form) { if (!closed) { console.AddDataToOutPut(de); } }
                }
            };
            // the harness has no debugger UI: the script goes on at the first statement and after an error
            debugger.BreakpointHit += delegate { debugger.ProcessCommand(BarCommand.Resume); };
            debugger.ErrorRaised += delegate { debugger.ProcessCommand(BarCommand.Resume); };
            console.PSDDebugger = debugger;
            form.Shown += delegate { debugger.ProcessCommand(BarCommand.Start); };
            return form;
        }
    }
}
