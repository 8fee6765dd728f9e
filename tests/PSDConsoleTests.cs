using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Management.Automation.Host;
using PowerShellDebugger;
using Xunit;

namespace Tests
{
    // The test harness's window under X (the README's command runs the tests under xvfb-run).
    public class PSDConsoleTests
    {
        [Fact]
        public void HarnessShowsTheSessionAndReadHostTakesWhatIsTyped()
        {
            string file = Path.Combine(Path.GetTempPath(), "harness" + Guid.NewGuid().ToString("N") + ".ps1");
            File.WriteAllText(file, "Write-Host 'hello from the script'\n\"x is $(6 * 7)\"\nGet-Item /nonexistent\n$name = Read-Host 'your name'\nWrite-Host \"hi $name\"\n$key = $host.UI.RawUI.ReadKey('NoEcho,IncludeKeyDown')\nWrite-Host \"key $($key.Character)\"\n");
            Form form = null;
            ManualResetEvent shown = new ManualResetEvent(false);
            // the console raises RequestFocus on its own thread right before it queues a read
            ManualResetEvent reading = new ManualResetEvent(false);
            // the form runs on its own STA thread, as Windows Forms needs; this thread only waits
            // on the events and drives xdotool
            Thread ui = new Thread(() =>
            {
                form = Program.CreateForm(file);
                ((PSDConsole)form.Controls[0]).RequestFocus += (s, e) => reading.Set();
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            try
            {
                Assert.True(shown.WaitOne(30000));
                PSDConsole console = (PSDConsole)form.Controls[0];
                // the debugger's thread raises DebugEnded last with new arguments, once it has let go of the engine
                ManualResetEvent finished = new ManualResetEvent(false);
                console.PSDDebugger.DebugEnded += (s, e) => { if (e != Debugger.Common.DebuggerStateChangedEventArgs.Empty) finished.Set(); };
                Assert.Contains("your name:", WaitFor(console, "your name:"));
                Assert.True(reading.WaitOne(30000), "the console took no read");
                // reset so that the wait for the key read further down sees a new read, not this
                // one
                reading.Reset();
                // an empty Invoke returns only once the UI thread has handled what was queued
                // before it, so the read is in place before the keys arrive
                form.Invoke((MethodInvoker)delegate { });
                // typed on the X display, as its user would (xdotool)
                Process.Start("xdotool", "search --name " + Path.GetFileName(file) + " windowfocus type --delay 50 Alice").WaitForExit();
                Process.Start("xdotool", "key Return").WaitForExit();
                // the lines are taken now; the checks below run after the key read has added more
                // output
                string[] lines = WaitFor(console, "hi Alice").Split('\n');
                // a key read takes the key's own character
                Assert.True(reading.WaitOne(30000), "the console took no key read");
                form.Invoke((MethodInvoker)delegate { });
                Process.Start("xdotool", "key a").WaitForExit();
                Assert.Contains("key a", WaitFor(console, "key a").Split('\n'));

                Assert.StartsWith("welleLio PowerShell Debugger Console", lines[0]);
                Assert.Contains("hello from the script", lines);
                Assert.Contains("x is 42", lines);
                Assert.Contains("your name: Alice", lines);
                int error = Array.FindIndex(lines, l => l.StartsWith("Cannot find path"));
                // a rectangle whose left equals right and top equals bottom holds one cell: the
                // first character of the error line, which must be red
                Assert.Equal(ConsoleColor.Red, console.RawUI.GetBufferContents(new Rectangle(0, error, 0, error))[0, 0].ForegroundColor);
                Assert.True(finished.WaitOne(30000));
            }
            finally
            {
                // Close has to run on the UI thread; Application.Run then returns and Join can end
                if (form != null) form.Invoke((MethodInvoker)form.Close);
                ui.Join();
                File.Delete(file);
            }
        }

        // the console's text, once it holds the expected text or 30 s have passed
        static string WaitFor(PSDConsole console, string expected)
        {
            Stopwatch watch = Stopwatch.StartNew();
            string text;
            while (!(text = Text(console)).Contains(expected) && watch.ElapsedMilliseconds < 30000) Thread.Sleep(100);
            return text;
        }

        static string Text(PSDConsole console)
        {
            // rows 0 to 40 inclusive, 41 rows over the full width; output below row 40 is never
            // seen
            BufferCell[,] cells = console.RawUI.GetBufferContents(new Rectangle(0, 0, console.RawUI.BufferSize.Width - 1, 40));
            // one string per row, joined with \n and trimmed at the end, so whole lines can be
            // compared
            return string.Join("\n", Enumerable.Range(0, cells.GetLength(0)).Select(y => new string(Enumerable.Range(0, cells.GetLength(1)).Select(x => cells[y, x].Character).ToArray()).TrimEnd()));
        }
    }
}
