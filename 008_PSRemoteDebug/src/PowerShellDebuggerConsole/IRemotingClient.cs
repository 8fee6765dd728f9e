/*
 * Declares what the IDE's process can reach of a console client through remoting: the client's ID,
 * its debugger and the server it reports to, the script file, arguments and console flag to use,
 * and calls to ping, send commands and edit breakpoints.
 */
using Debugger.Common;
using System;
using System.Collections.Generic;
namespace PowerShellDebuggerConsole
{
    public interface IRemotingClient
    {
        String ClientID
        {
            get;
        }

        IDebugger Debugger
        {
            get;
        }

        IRemotingServer RemotingServer
        {
            get;
        }

        String SourceFile
        {
            get;
            set;
        }

        String Arguments
        {
            get;
            set;
        }

        Boolean ShowConsole
        {
            get;
            set;
        }

        void Ping();
        IBreakPointInfo CurrentBreakPoint(String BreakPointID);
        void ProcessCommand(BarCommand command);
        bool IsRunning();
        void ToggleBreakpoint(int line);
        void AddBreakpoint(int line);
        void RemoveBreakpoint(int line);
        List<IBreakpointLocation> GetBreakpoints();
    }
}
