/*
 * Given exactly two arguments, builds a RemoteDebuggerClient from them and polls its IsDebugEnded
 * flag every 10 ms until it turns true, then hides its own console window and exits. With any
 * other argument count, it exits at once with the current exit code.
 */
using System;
using System.Runtime.InteropServices;
using PSRemoteDebug;
using System.Threading;
using System.Diagnostics;

namespace PowerShellDebuggerConsole
{
    public class Program
    {
        [DllImport("user32.dll", EntryPoint = "ShowWindowAsync", ExactSpelling = true, CharSet = CharSet.Auto)]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        static void Main(string[] args)
        {
            Console.ResetColor();
            if (args.Length == 2)
            {

                Console.Title = "welleLio PowerShell Debugger Console";

                try
                {
                    RemoteDebuggerClient client = new RemoteDebuggerClient(args[0], args[1]);

                    do
                    {
                        Thread.Sleep(10);

                    } while (client.IsDebugEnded == false);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    // The final Environment.Exit call passes this code on, so callers can tell a
                    // failure from a normal end.
                    Environment.ExitCode = 1;
                }

                // Hides this process's main window, then pauses 500 ms before exiting because
                // ShowWindowAsync returns without waiting for the window to change.
                ShowWindowAsync(Process.GetCurrentProcess().MainWindowHandle, /*SW_HIDE*/ 0);
                System.Threading.Thread.Sleep(500);
            }

            System.Environment.Exit(Environment.ExitCode);
        }

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            System.Environment.Exit(0);
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            System.Environment.Exit(0);
        }
    }
}
