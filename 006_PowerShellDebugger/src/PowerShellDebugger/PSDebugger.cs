/*
 * Runs a PowerShell script under a custom host on a background thread and reports breakpoints,
 * stepping, errors and output to a UI through events. Start fetches the source through GetSource
 * and hands it to StartDebugThread. That method builds a runspace and pipeline, maps breakpoints
 * onto the lines that hold statements, invokes the pipeline asynchronously and then blocks on a
 * pair of AutoResetEvents until the pipeline finishes or Stop signals. Pauses from the host or
 * from error records are queued in breakpointed, and the step and resume commands release the
 * oldest one after setting stepMode and a scope-depth limit. Most events are marshaled through the
 * invoker when it requires a thread switch.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.IO;
using Debugger.Common;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.PowerShell;
using Microsoft.PowerShell.Commands;
using System.Threading;
using System.Management.Automation.Host;
using System.Reflection;
using System.Management;
using PowerShellDebugger;
using PowerShellDebugger.Properties;

namespace PowerShell.Debugger {
  /// <summary>
	/// Microsoft PowerShell Debugger
  /// </summary>
  public class PSDebugger : IDisposable, IDebugger {

    /// <summary>
    /// Two AutoResetEvents created for each debug run and null between runs. Index 0 ends the wait
    /// loop in StartDebugThread and is set when the pipeline stops or completes, and by Stop. Index
    /// 1 is exposed as StopWaitAndExit, and whether it exists is what Start, IsRunning and
    /// ProcessCommand test.
    /// </summary>
    private WaitHandle[] waitHandlers;

    /// <summary>
    /// The Process 
    /// </summary>
    /// <param name="invoker">The context the events are raised on, if null they are raised on the debugger thread</param>
    public PSDebugger(ISynchronizeInvoke invoker) { this.invoker = invoker; }

    /// <summary>
    /// The debugged script split on Environment.NewLine with empty entries kept, so index n holds
    /// source line n+1; it is replaced at the start of each run.
    /// </summary>
    internal string[] scriptLines;

    #region Threading Support

    /// <summary>
    /// Target for marshaling events. When it is null, or when the firing thread needs no invoke,
    /// handlers run on the thread that raised the event, which is usually the debug thread or a
    /// pipeline callback.
    /// </summary>
    private ISynchronizeInvoke invoker;
    #endregion

    #region Debug Control
    /// <summary>
    /// Set by StepInto and by a run that has no enabled breakpoint; cleared by StepOver, StepOut,
    /// Resume and Stop. It is exposed as StepMode.
    /// </summary>
    private bool stepMode;
    /// <summary>
    /// Statements parsed from the current script; their flattened form supplies codeLines.
    /// </summary>
    private StatementInfoCollection statementInfos;

    #endregion

    #region Break Point

    /// <summary>
    /// User breakpoints, at most one per line because AddBreakpoint ignores a line that is already
    /// present. Entries survive between runs and are rebuilt against the new script at each start.
    /// </summary>
    private List<IBreakpointLocation> breakpoints = new List<IBreakpointLocation>();
    /// <summary>
    /// -1 means no scope limit. Because of the setter below, any other stored value is at least 3.
    /// </summary>
    private int _stepOverMaxBreakLevel = -1;

    /// <summary>
    /// Clamps step limits: -1 is kept to mean off, any other value below 3 becomes 3, and larger
    /// values are kept. Example: StepOut from ScopeDepth 3 asks for 2 and stores 3, the same limit
    /// StepOver would set; from ScopeDepth 6 it stores 5.
    /// </summary>
    private int stepOverMaxBreakLevel
    {
      get { return this._stepOverMaxBreakLevel; }
      set
      {
        if (value == -1)
        {
          this._stepOverMaxBreakLevel = value;
          return;
        }
        if (value < 3)
        {
          this._stepOverMaxBreakLevel = 3;
          return;
        }
        this._stepOverMaxBreakLevel = value;
      }
    }
    /// <summary>
    /// Pauses waiting to be resumed, in the order they were reported. The step and resume commands
    /// always release index 0, and FireResumeFromBreakpoint removes the entry.
    /// </summary>
    private List<IBreakPointInfo> breakpointed = new List<IBreakPointInfo>();
    /// <summary>
    /// Line numbers of every flattened statement from the last run. It is empty before the first
    /// run, so every breakpoint added then starts disabled.
    /// </summary>
    private List<int> codeLines = new List<int>();

    #endregion

    #region BreakpointAdded Event

    private event BreakpointAddedEventHandler breakpointAdded;
    /// <summary>
    /// Called when a break point is added
    /// </summary>
    public event BreakpointAddedEventHandler BreakpointAdded
    {
      add
      {
        // Removing the handler before combining keeps it from being registered twice: subscribing
        // the same delegate again leaves one copy, so it runs once per event. The other public
        // events below use the same add pattern.
        this.breakpointAdded -= value;
        this.breakpointAdded = (BreakpointAddedEventHandler)Delegate.Combine(this.breakpointAdded, value);
      }
      remove { this.breakpointAdded = (BreakpointAddedEventHandler)Delegate.Remove(this.breakpointAdded, value); }
    }

    /// <summary>
    /// When the invoker needs a thread switch, the method queues itself with BeginInvoke and
    /// returns. The queued call re-enters here on the invoker's thread, where InvokeRequired is
    /// false, and runs the handlers there. BeginInvoke does not wait, so AddBreakpoint can return
    /// before any handler has seen the new location.
    /// </summary>
    private void FireBreakpointAdded(object sender, IBreakpointLocation breakpointLocation)
    {
      if (this.breakpointAdded != null)
      {
        // invoke the event on appropriate thread
        if (invoker != null && invoker.InvokeRequired)
        {
          invoker.BeginInvoke(new BreakpointAddedEventHandler(FireBreakpointAdded), new Object[] { this, breakpointLocation }); ;
          return;
        }
        this.breakpointAdded(this, breakpointLocation);
      }
    }

    #endregion

    #region BreakpointRemoved Event

    private event BreakpointRemovedEventHandler breakpointRemoved;
    /// <summary>
    /// Called when a break point is removed
    /// </summary>
    public event BreakpointRemovedEventHandler BreakpointRemoved
    {
      add
      {
        this.breakpointRemoved -= value;
        this.breakpointRemoved = (BreakpointRemovedEventHandler)Delegate.Combine(this.breakpointRemoved, value);
      }
      remove { this.breakpointRemoved = (BreakpointRemovedEventHandler)Delegate.Remove(this.breakpointRemoved, value); }
    }
    /// <summary>
    /// Raised after the location has already left breakpoints, so a handler that calls
    /// GetBreakpointAt for that line gets null.
    /// </summary>
    private void FireBreakpointRemoved(object sender, IBreakpointLocation breakpointLocation)
    {
      if (this.breakpointRemoved != null)
      {
        // invoke the event on appropriate thread
        if (invoker != null && invoker.InvokeRequired)
        {
          invoker.BeginInvoke(new BreakpointRemovedEventHandler(FireBreakpointRemoved), new Object[] { this, breakpointLocation });
          return;
        }
        this.breakpointRemoved(this, breakpointLocation);
      }
    }

    #endregion

    #region BreakPointHit Event

    private event BreakpointHitEventHandler breakpointHit;
    /// <summary>
    /// Called when the break point is hit
    /// </summary>
    public event BreakpointHitEventHandler BreakpointHit
    {
      add
      {
        this.breakpointHit -= value;
        this.breakpointHit = (BreakpointHitEventHandler)Delegate.Combine(this.breakpointHit, value);
      }
      remove { this.breakpointHit = (BreakpointHitEventHandler)Delegate.Remove(this.breakpointHit, value); }

    }
    /// <summary>
    /// psdPSHost_BreakpointHit calls this only after it has queued the pause and set
    /// currentBreakpoint, so handlers can read CurrentBreakpoint and resume at once.
    /// </summary>
    internal void FireBreakpointHit(object sender, IBreakPointInfo breakpointInfo)
    {
      if (this.breakpointHit != null)
      {
        // invoke the event on appropriate thread
        if (invoker != null && invoker.InvokeRequired)
        {
          invoker.BeginInvoke(new BreakpointHitEventHandler(FireBreakpointHit), new Object[] { this, breakpointInfo });
          return;
        }
        this.breakpointHit(this, breakpointInfo);
      }
    }
    #endregion

    #region ErrorRaised Event

    private event ErrorRaisedEventHandler errorRaised;
    /// <summary>
    /// Called when an error is raised
    /// </summary>
    public event ErrorRaisedEventHandler ErrorRaised
    {
      add
      {
        this.errorRaised -= value;
        this.errorRaised = (ErrorRaisedEventHandler)Delegate.Combine(this.errorRaised, value);
      }
      remove { this.errorRaised = (ErrorRaisedEventHandler)Delegate.Remove(this.errorRaised, value); }

    }
    /// <summary>
    /// Raised from psdPSHost_ErrorRaised after the error's pause has been queued in breakpointed,
    /// so a handler can release it with the step or Resume commands.
    /// </summary>
    internal void FireErrorRaised(object sender, IErrorInfo errorInfo)
    {
      if (this.errorRaised != null)
      {
        // invoke the event on appropriate thread
        if (invoker != null && invoker.InvokeRequired)
        {
          invoker.BeginInvoke(new ErrorRaisedEventHandler(FireErrorRaised), new Object[] { this, errorInfo });
          return;
        }
        this.errorRaised(this, errorInfo);
      }
    }
    #endregion

    #region ResumeFromBreakpoint Event

    private event ResumeFromBreakpointEventHandler resumeFromBreakpoint;
    /// <summary>
    /// Called when program resumes after breakpoint
    /// </summary>
    public event ResumeFromBreakpointEventHandler ResumeFromBreakpoint
    {
      add
      {
        this.resumeFromBreakpoint -= value;
        this.resumeFromBreakpoint = (ResumeFromBreakpointEventHandler)Delegate.Combine(this.resumeFromBreakpoint, value);
      }
      remove { this.resumeFromBreakpoint = (ResumeFromBreakpointEventHandler)Delegate.Remove(this.resumeFromBreakpoint, value); }

    }
    internal void FireResumeFromBreakpoint(object sender, IBreakPointInfo breakpointInfo)
    {
      // The queue entry is removed before the thread check, so the marshaled second call finds
      // nothing (IndexOf returns -1) and only raises the event. Removal matches by Equals, so the
      // info passed in must be the same object as the queued one, or one equal to it.
      int index = this.breakpointed.IndexOf(breakpointInfo);
      if (index >= 0)
      {
        this.breakpointed.RemoveAt(index);
      }
      if (this.resumeFromBreakpoint != null)
      {
        // invoke the event on appropriate thread
        if (invoker != null && invoker.InvokeRequired)
        {
          invoker.BeginInvoke(new ResumeFromBreakpointEventHandler(FireResumeFromBreakpoint), new Object[] { this, breakpointInfo });
          return;
        }
        this.resumeFromBreakpoint(this, breakpointInfo);
      }
    }

    #endregion

    #region WriteToOutPut Event

    private event WriteToOutPutEventHandler writeToOutPut;
    /// <summary>
    /// Called when a script writes to OutPut
    /// </summary>
    public event WriteToOutPutEventHandler WriteToOutPut
    {
      add
      {
        this.writeToOutPut -= value;
        this.writeToOutPut = (WriteToOutPutEventHandler)Delegate.Combine(this.writeToOutPut, value);
      }
      remove { this.writeToOutPut = (WriteToOutPutEventHandler)Delegate.Remove(this.writeToOutPut, value); }

    }
    private void FireWriteToOutPut(object sender, List<object> data)
    {
      if (this.writeToOutPut != null)
      {
        // invoke the event on appropriate thread
        if (invoker != null && invoker.InvokeRequired)
        {
          invoker.BeginInvoke(new WriteToOutPutEventHandler(FireWriteToOutPut), new Object[] { this, data });
          return;
        }
        this.writeToOutPut(this, data);
      }
    }
    /// <summary>
    /// Internal so other types in the assembly can add output; it goes through the same invoker
    /// marshaling as host output.
    /// </summary>
    internal void AddToOutPut(List<object> data)
    {
      FireWriteToOutPut(this, data);
    }
    #endregion

    #region WriteErrorLineToOutPut

    private event WriteToOutPutEventHandler writeErrorLineToOutPut;
    /// <summary>
    /// Called when a script writes an error line to OutPut
    /// </summary>
    public event WriteToOutPutEventHandler WriteErrorLineToOutPut
    {
      add
      {
        this.writeErrorLineToOutPut -= value;
        this.writeErrorLineToOutPut = (WriteToOutPutEventHandler)Delegate.Combine(this.writeErrorLineToOutPut, value);
      }
      remove { this.writeErrorLineToOutPut = (WriteToOutPutEventHandler)Delegate.Remove(this.writeErrorLineToOutPut, value); }

    }
    private void FireWriteErrorLineToOutPut(object sender, List<object> data)
    {
      if (this.writeErrorLineToOutPut != null)
      {
        // invoke the event on appropriate thread
        if (invoker != null && invoker.InvokeRequired)
        {
          invoker.BeginInvoke(new WriteToOutPutEventHandler(FireWriteErrorLineToOutPut), new Object[] { this, data });
          return;
        }
        this.writeErrorLineToOutPut(this, data);
      }
    }

    #endregion

    #region DebugEnded Event

    private event DebuggerStateChangedEventHandler debugEnded;
    /// <summary>
    /// called when the debugger ends
    /// </summary>
    public event DebuggerStateChangedEventHandler DebugEnded
    {
      add
      {
        this.debugEnded -= value;
        this.debugEnded = (DebuggerStateChangedEventHandler)Delegate.Combine(this.debugEnded, value);
      }
      remove { this.debugEnded = (DebuggerStateChangedEventHandler)Delegate.Remove(this.debugEnded, value); }
    }
    /// <summary>
    /// Can be raised more than once for one run: runspace_StateChanged on Closed, the end of
    /// StartDebugThread and the delayed thread started by the Stop command each raise it.
    /// </summary>
    private void FireDebugEnded(object sender, DebuggerStateChangedEventArgs e)
    {
      if (this.debugEnded != null)
      {
        // invoke the event on appropriate thread
        if (invoker != null && invoker.InvokeRequired)
        {
          invoker.BeginInvoke(new DebuggerStateChangedEventHandler(FireDebugEnded), new Object[] { this, e });
          return;
        }
        this.debugEnded(this, e);
      }
    }
    #endregion

    #region DebugStarting Event

    private DebuggerStateChangedEventHandler debugStarting;
    /// <summary>
    /// called when the debugger is starting
    /// </summary>
    public event DebuggerStateChangedEventHandler DebugStarting
    {
      add
      {
        this.debugStarting -= value;
        this.debugStarting = (DebuggerStateChangedEventHandler)Delegate.Combine(this.debugStarting, value);
      }
      remove { this.debugStarting = (DebuggerStateChangedEventHandler)Delegate.Remove(this.debugStarting, value); }
    }
    /// <summary>
    /// Raised by Start on the caller's thread, before the debug thread exists and before the source
    /// is requested.
    /// </summary>
    private void FireDebugStarting(object sender, DebuggerStateChangedEventArgs e)
    {
      if (this.debugStarting != null)
      {
        // invoke the event on appropriate thread
        if (invoker != null && invoker.InvokeRequired)
        {
          invoker.BeginInvoke(new DebuggerStateChangedEventHandler(FireDebugStarting), new Object[] { this, e });
          return;
        }
        this.debugStarting(this, e);
      }
    }
    #endregion

    #region DebugStarted Event

    private event DebuggerStateChangedEventHandler debugStarted;
    /// <summary>
    /// called when the debugger has started
    /// </summary>
    public event DebuggerStateChangedEventHandler DebugStarted
    {
      add
      {
        this.debugStarted -= value;
        this.debugStarted = (DebuggerStateChangedEventHandler)Delegate.Combine(this.debugStarted, value);
      }
      remove { this.debugStarted = (DebuggerStateChangedEventHandler)Delegate.Remove(this.debugStarted, value); }
    }
    /// <summary>
    /// Raised right after InvokeAsync and again when the pipeline reports Running, so handlers may
    /// see it twice in one run.
    /// </summary>
    private void FireDebugStarted(object sender, DebuggerStateChangedEventArgs e)
    {
      if (this.debugStarted != null)
      {
        // invoke the event on appropriate thread
        if (invoker != null && invoker.InvokeRequired)
        {
          invoker.BeginInvoke(new DebuggerStateChangedEventHandler(FireDebugStarted), new Object[] { this, e });
          return;
        }
        this.debugStarted(this, e);
      }
    }
    #endregion

    /// <summary>
    /// Thread body for a debug run; obj must be the script text. A script runs only when no host is
    /// left from an earlier run. The block after that check always runs: it closes the wait
    /// handles, raises DebugEnded and disposes the pipeline, runspace and host. Exceptions during
    /// setup and the run are turned into ErrorRecords and sent through ProcessErrorOutPut instead
    /// of being thrown.
    /// </summary>
    public void StartDebugThread(object obj)
    {
      if (psdPSHost == null)
      {
        // Raised before the script is read, so subscribers can call AddBreakpoint; those
        // breakpoints are rebuilt against the parsed statements further down.
        FireSetBreakpointOnStartup(this, EventArgs.Empty);
        try
        {
          string script = (string)obj;
          // Environment.NewLine[0] is the carriage return on Windows. A script that begins with a
          // line break gets a leading #, which turns the empty first line into a comment line. The
          // split below still yields the same number of lines, so line numbers are unchanged.
          if (script.StartsWith(Environment.NewLine[0].ToString()))
          {
            script = "#" + script;
          }
          scriptLines = script.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
          // Relative paths in the script then resolve against the source file's folder. This sets
          // the working directory of the whole process, and a failure to change it is ignored so
          // the run continues.
          if (!string.IsNullOrEmpty(this.SourceFile))
          {
            try
            {
              System.Environment.CurrentDirectory = Path.GetDirectoryName(this.SourceFile);
            }
            catch { }
          }
          psdPSHost = new PSDPSHost(this);
          // The host reports its breakpoint hits, resumes and output to this debugger through
          // these three handlers.
          psdPSHost.BreakpointHit += new BreakpointHitEventHandler(psdPSHost_BreakpointHit);
          psdPSHost.ResumeFromBreakpoint += new ResumeFromBreakpointEventHandler(psdPSHost_ResumeFromBreakpoint);
          psdPSHost.WriteToOutPut += new WriteToOutPutEventHandler(psdPSHost_WriteToOutPut);

          RunspaceConfiguration runspaceConfiguration = RunspaceConfiguration.Create();
          Runspace runspace = RunspaceFactory.CreateRunspace(psdPSHost, runspaceConfiguration);
          // DefaultRunspace is per thread, so this makes the runspace the default only for the
          // debug thread.
          Runspace.DefaultRunspace = runspace;
          runspace.StateChanged += new EventHandler<RunspaceStateEventArgs>(runspace_StateChanged);
          psdPSHost.Runspace = runspace;
          // A new command name for each run. Example: the GUID
          // 1b4e28ba-2fa1-11d2-883f-b9a761bde3fb gives R1b4e28baP2fa1P11d2P883fPb9a761bde3fb, a
          // plain identifier with a leading letter and no hyphens.
          string startScriptName = "R" + Guid.NewGuid().ToString().Replace('-', 'P');
          // Two named scripts are registered before Open: the embedded start script and the user's
          // script as Debug. After Open the list is reset and the same two entries are appended
          // again.
          runspace.RunspaceConfiguration.Scripts.Append(new ScriptConfigurationEntry(startScriptName, Resources.startScript));
          runspace.RunspaceConfiguration.Scripts.Append(new ScriptConfigurationEntry("Debug", script));
          runspace.Open();
          runspace.RunspaceConfiguration.Scripts.Reset();
          runspace.RunspaceConfiguration.Scripts.Append(new ScriptConfigurationEntry(startScriptName, Resources.startScript));

          runspace.RunspaceConfiguration.Scripts.Append(new ScriptConfigurationEntry("Debug", script));
          // Arguments get a leading space so they can follow a command name. Example: Arguments
          // "-Path x" gives the pipeline text "R...P... -Path x;" followed by the script "Debug
          // -Path x ;", so both commands receive the same arguments.
          string args = string.Empty;
          if (!string.IsNullOrEmpty(this.arguments))
          {
            args = " " + this.arguments;
          }
          // The true passed to CreatePipeline adds the start command to history; the true passed
          // to AddScript runs the Debug call in a local scope.
          Pipeline pipeline = runspace.CreatePipeline(startScriptName + args + ";", true);
          pipeline.Commands.AddScript("Debug" + args + " ;", true);
          pipeline.Output.DataReady += new EventHandler(Output_DataReady);
          pipeline.Error.DataReady += new EventHandler(Error_DataReady);
 
          // Merging error output into output sends ErrorRecords through Output_DataReady.
          // ProcessOutPut then writes each one in red and raises ErrorRaised for it.
          foreach (Command cmd in pipeline.Commands)
          {
            cmd.MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);
          }
          pipeline.SetPipelineSessionState = true;
          pipeline.StateChanged += new EventHandler<PipelineStateEventArgs>(pipeline_StateChanged);

          // The host and this debugger share the pipeline; AddBreakpoint reads the host's pipeline
          // to use the last command's text as a breakpoint's source.
          psdPSHost.Pipeline = pipeline;
          this.Pipeline = pipeline;
          this.CurrentRunspace = runspace;


          object[] statements = StatementParser.StatementsFromRunspace(runspace, script);
          if (statementInfos != null)
          {
            statementInfos.Clear();
          }
          statementInfos = new StatementInfoCollection(null);
          StatementParser.GetAllStatements(statements, statementInfos);
          statementInfos.GetFlattened();

          // codeLines gets one entry per flattened statement, duplicates included, so a line
          // holding two statements appears twice.
          this.codeLines.Clear();
          foreach (StatementInfo info in statementInfos.GetFlattened())
          {
            this.codeLines.Add(info.LineNumber);
          }

          int pointCount = 0;
          for (int i = breakpoints.Count - 1; i >= 0; i--)
          {
            if (codeLines.IndexOf(breakpoints[i].LineNumber) >= 0)
            {
              breakpoints[i] = new BreakpointLocation(breakpoints[i].LineNumber, script);
              breakpoints[i].Enabled = true;
              pointCount++;
            }
            else
            {
              breakpoints[i] = new BreakpointLocation(breakpoints[i].LineNumber, script);
              breakpoints[i].Enabled = false;
            }
          }
          // When no breakpoint was enabled, stepMode is switched on for the start of the run.
          if (pointCount <= 0)
          {
            this.stepMode = true;
          }

          try
          {


            // Creating the handles is what makes StopWaitAndExit non-null and IsRunning true; both
            // handles start unsignaled.
            this.waitHandlers = new WaitHandle[] { new AutoResetEvent(false), new AutoResetEvent(false) };

            pipeline.InvokeAsync();

            FireDebugStarted(this, DebuggerStateChangedEventArgs.Empty);


            // Closing input tells the pipeline that no input objects will follow.
            pipeline.Input.Close();

            bool done = false;
            while (!done)
            {
              // Waits with no timeout. WaitAny returns the lowest signaled index, so when Stop
              // sets both handles the result is 0 and the loop ends, while a signal on index 1
              // alone just loops again. Case 0 closes the streams and starts an asynchronous stop
              // and close, swallowing any failures.
              int i = WaitHandle.WaitAny(waitHandlers, -1, true);
              switch (i)
              {
                case 0:
                  try
                  {
                    pipeline.Input.Flush();
                    pipeline.Output.Close();
                    pipeline.Error.Close();
                    pipeline.Commands.Clear();
                    pipeline.StopAsync();
                  }
                  catch { }
                  try
                  {
                    pipeline.Runspace.CloseAsync();
                  }
                  catch { }
                  done = true;
                  break;
                default:
                  break;
              }

            }
            // Second shutdown pass. It polls every 100 ms until the pipeline reports Stopped,
            // Failed or Completed, asking for StopAsync again each time. It then closes the
            // handles, disposes the pipeline, and waits for the runspace to reach Closed or Broken
            // before disposing it.
            try
            {
              pipeline.Input.Flush();
              pipeline.StopAsync();

              this.CurrentRunspace.CloseAsync();

              while (pipeline.PipelineStateInfo.State != PipelineState.Stopped)
              {
                pipeline.StopAsync();
                if (pipeline.PipelineStateInfo.State == PipelineState.Failed)
                {
                  break;
                }
                if (pipeline.PipelineStateInfo.State == PipelineState.Completed)
                {
                  break;
                }
                Thread.Sleep(100);
              }
              // Each handle is closed and nulled in turn; once index 1 is null, StopWaitAndExit
              // returns null.
              for (int i = 0; i < this.waitHandlers.Length; i++)
              {
                if (this.waitHandlers[i] != null)
                {
                  this.waitHandlers[i].Close();
                  this.waitHandlers[i] = null;
                  Thread.Sleep(100);
                }
              }
              waitHandlers = null;
              pipeline.Dispose();
              pipeline = null;
              runspace.CloseAsync();
              while (runspace.RunspaceStateInfo.State != RunspaceState.Closed && runspace.RunspaceStateInfo.State != RunspaceState.Broken)
              {
                System.Threading.Thread.Sleep(100);
              }
              runspace.Dispose();
              runspace = null;
            }
            catch (Exception e)
            {
              // A shutdown failure is reported like a script error in red output.
              Collection<PSObject> newObjects = new Collection<PSObject>();
              ErrorRecord errRecord = new ErrorRecord(e, string.Empty, ErrorCategory.NotSpecified, this);
              errRecord.ErrorDetails = new ErrorDetails(e.Message);
              newObjects.Add(PSObject.AsPSObject(errRecord));
              ProcessErrorOutPut(newObjects);
            }
            finally
            {
              // Disposing and clearing the host here lets the next StartDebugThread pass its null
              // check and create a new one.
              pipeline = null;
              runspace = null;
              psdPSHost.Dispose();
              psdPSHost = null;
            }
          }
          catch (Exception e)
          {
            Collection<PSObject> newObjects = new Collection<PSObject>();
            ErrorRecord errRecord = new ErrorRecord(e, string.Empty, ErrorCategory.NotSpecified, this);
            errRecord.ErrorDetails = new ErrorDetails(e.Message);
            newObjects.Add(PSObject.AsPSObject(errRecord));
            ProcessErrorOutPut(newObjects);

          }
        }
        catch (ParseException e)
        {
          // A ParseException carries its own ErrorRecord, which is passed on unchanged. This
          // handler must come before the RuntimeException one because ParseException derives from
          // RuntimeException.
          Collection<PSObject> newObjects = new Collection<PSObject>();
          ErrorRecord errRecord = e.ErrorRecord;
          newObjects.Add(PSObject.AsPSObject(errRecord));
          ProcessErrorOutPut(newObjects);
        }
        catch (TargetInvocationException e)
        {
          // pipeline here is the field, not the local declared inside the try block, so it is null
          // unless setup got as far as storing this run's pipeline.
          if (pipeline != null)
          {
            pipeline.SetPipelineSessionState = true;
          }
          // The record is built from the inner exception, the actual failure, while the details
          // text uses the wrapper's message.
          ErrorRecord errRecord = new ErrorRecord(e.InnerException, string.Empty, ErrorCategory.NotSpecified, this);
          errRecord.ErrorDetails = new ErrorDetails(e.Message);

          Collection<PSObject> newObjects = new Collection<PSObject>();
          newObjects.Add(PSObject.AsPSObject(errRecord));
          ProcessErrorOutPut(newObjects);
        }
        catch (RuntimeException e)
        {
          // The exception's own ErrorRecord is reused, with its details replaced by the exception
          // message.
          ErrorRecord errRecord = e.ErrorRecord;
          errRecord.ErrorDetails = new ErrorDetails(e.Message);

          Collection<PSObject> newObjects = new Collection<PSObject>();
          newObjects.Add(PSObject.AsPSObject(errRecord));
          ProcessErrorOutPut(newObjects);
        }

        catch (Exception e)
        {
          Collection<PSObject> newObjects = new Collection<PSObject>();
          ErrorRecord errRecord = new ErrorRecord(e, string.Empty, ErrorCategory.NotSpecified, this);
          errRecord.ErrorDetails = new ErrorDetails(e.Message);
          newObjects.Add(PSObject.AsPSObject(errRecord));
          ProcessErrorOutPut(newObjects);

        }

      }
      {
        // This block runs at the end of every call, including when a host was already present and
        // nothing was started. Closing the handles first makes IsRunning false before DebugEnded
        // is raised; the pipeline, runspace and host are then disposed and cleared.
        if (waitHandlers != null)
        {
          for (int i = 0; i < waitHandlers.Length; i++)
          {
            if (waitHandlers[i] != null)
            {
              waitHandlers[i].Close();
              waitHandlers[i] = null;
            }
          }
        }
        FireDebugEnded(this, new DebuggerStateChangedEventArgs());

        if (Pipeline != null)
        {
          Pipeline.Dispose();
          Pipeline = null;
        }
        if (CurrentRunspace != null)
        {
          CurrentRunspace.Dispose();
          CurrentRunspace = null;
        }
        if (psdPSHost != null)
        {
          psdPSHost.Dispose();
          psdPSHost = null;
        }
        waitHandlers = null;
      }
    }
    /// <summary>
    /// Writes each object to output, with error records in red on black; errors whose exception is
    /// a HiddenException are dropped entirely. Each error that was shown then becomes an ErrorInfo
    /// at a zero-based line, so ScriptLineNumber 7 gives 6 and a missing InvocationInfo gives 0. It
    /// is raised through psdPSHost_ErrorRaised and is removed from the pause queue in finally, even
    /// if raising throws.
    /// </summary>
    private void ProcessErrorOutPut(Collection<PSObject> objects)
    {
      if (objects.Count > 0)
      {

        List<ErrorRecord> errorRecords = new List<ErrorRecord>();
        foreach (PSObject current in objects)
        {
          if (current != null)
          {
            if (current.BaseObject is ErrorRecord)
            {
              ErrorRecord errorRecord = current.BaseObject as ErrorRecord;
              if (!(errorRecord.Exception is HiddenException))
              {
                WriteData(new ColorData(System.ConsoleColor.Red, System.ConsoleColor.Black, current));
                errorRecords.Add(errorRecord);
              }
            }
            else
            {
              WriteData(current);
            }
          }
        }
        foreach (ErrorRecord errorRecord in errorRecords)
        {
          using (ErrorInfo currentErrorRecord = new ErrorInfo((errorRecord.InvocationInfo != null) ? (errorRecord.InvocationInfo.ScriptLineNumber - 1) : 0, Pipeline, BreakpointReason.Error, errorRecord))
          {
            try
            {
              // psdPSHost_ErrorRaised is the handler given to FireErrorRaisedAndWait; it queues
              // the pause, makes it current and raises ErrorRaised to subscribers.
              currentErrorRecord.FireErrorRaisedAndWait(new ErrorRaisedEventHandler(psdPSHost_ErrorRaised), this);
            }
            finally
            {
              FireResumeFromBreakpoint(this, currentErrorRecord.BreakpointInfo());
            }
          }
        }
      }
    }
    /// <summary>
    /// Thread body that runs the script in a console shell in this process, registered as the
    /// startup script Start. A null or empty script does nothing, and any exception from the shell
    /// is swallowed.
    /// </summary>
    public void StartWithoutDebugThread(object obj)
    {
      string script = (string)obj;
      if (!string.IsNullOrEmpty(script))
      {
        RunspaceConfiguration runspaceConfiguration = RunspaceConfiguration.Create();
        runspaceConfiguration.Scripts.Append(new ScriptConfigurationEntry("Start", script));
        try
        {
          Microsoft.PowerShell.ConsoleShell.Start(runspaceConfiguration, null, null, new string[] { });
        }
        catch { }
      }
    }
    /// <summary>
    /// Exited handler for StartWithoutDebug. The process arguments are the temp script path,
    /// possibly quoted, so surrounding quotes are stripped (for example "a.ps1" in quotes becomes
    /// a.ps1) and that file is deleted before the Process is released.
    /// </summary>
    private void PowerShell_ExitedTemp(object sender, EventArgs e)
    {
      if (sender is Process)
      {
        Process p = (Process)sender;
        string arguments = p.StartInfo.Arguments;
        if (arguments.StartsWith("\"") && arguments.EndsWith("\""))
        {
          arguments = arguments.Remove(0, 1);
          arguments = arguments.Remove(arguments.Length - 1);
        }
        if (File.Exists(arguments))
        {
          File.Delete(arguments);
        }
        p.Close();
        p.Dispose();
      }
    }
    /// <summary>
    /// Runs the Script without debug in a external window
    /// </summary>
    public void StartWithoutDebug()
    {

      // Writes the current source to a new .ps1 temp file and starts powershell.exe on it as a
      // separate process that is not attached to this debugger; the file is deleted when that
      // process exits.
      string script = null;
      FireGetSource(this, out script);

      string tempFilePath = null;
      bool isTempFile = false;
      try
      {
        // GetTempFileName creates an empty .tmp file, which is deleted below; its name is reused
        // with a .ps1 extension. If it fails, a random name under TEMP is used instead, and if
        // that fails too, the first exception is rethrown.
        tempFilePath = Path.GetTempFileName();

      }
      catch (Exception e)
      {
        try
        {
          tempFilePath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), System.IO.Path.GetRandomFileName());
        }
        catch
        {
          throw e;
        }
      }
      if (File.Exists(tempFilePath))
      {
        File.Delete(tempFilePath);
      }
      tempFilePath = Path.ChangeExtension(tempFilePath, ".ps1");
      isTempFile = true;
      using (FileStream fs = new FileStream(tempFilePath, FileMode.Create))
      {
        // Encoding.Default writes the script in the system's ANSI code page, with no byte order
        // mark.
        byte[] bytes = System.Text.Encoding.Default.GetBytes(script);
        fs.Write(bytes, 0, bytes.Length);
        fs.Close();
      }
      Process p = new Process();
      p.EnableRaisingEvents = true;
      if (isTempFile)
      {
        p.Exited += new EventHandler(PowerShell_ExitedTemp);
      }
      p.StartInfo.FileName = "powershell.exe";
      // GetShortPathName returns the required size when the buffer is too small, so a result above
      // Capacity leads to one retry with exactly that size. The short 8.3 form has no spaces, so
      // it can be passed as a bare argument.
      StringBuilder sb = new StringBuilder(tempFilePath.Length * 2);
      int len = GetShortPathName(tempFilePath, sb, sb.Capacity);
      if (len > sb.Capacity)
      {
        sb = new StringBuilder(len);
        len = GetShortPathName(tempFilePath, sb, sb.Capacity);
      }
      p.StartInfo.Arguments = sb.ToString();
      p.StartInfo.UseShellExecute = false;
      // The script runs in the source file's folder, or in the temp folder when no source file is
      // set.
      string setWD = this.SourceFile;
      if (string.IsNullOrEmpty(setWD))
      {
        setWD = tempFilePath;
      }
      p.StartInfo.WorkingDirectory = Path.GetDirectoryName(setWD);
      try
      {
        p.Start();
      }
      catch (Exception ex)
      {
        // A launch failure is shown in a message box on the calling thread instead of being
        // thrown.
        System.Windows.Forms.MessageBox.Show(ex.Message);
      }
    }
    private void PowerShellScript_Exited(object sender, EventArgs e)
    {
      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// Start debugging the Script
    /// </summary>
    public void Start()
    {

      // Starts only when no run is active, that is, when there are no wait handles. DebugStarting
      // is raised before the source is fetched, and the thread is a background thread, so it does
      // not keep the process alive at exit.
      if (this.StopWaitAndExit == null)
      {
        FireDebugStarting(this, DebuggerStateChangedEventArgs.Empty);
        this.DebugThread = new Thread(new ParameterizedThreadStart(StartDebugThread));
        this.DebugThread.IsBackground = true;
        string script = null;
        FireGetSource(this, out script);

        this.DebugThread.Start(script);
      }
    }

    /// <summary>
    /// Toggle Breakpoint at Line
    /// </summary>
    /// <param name="line">Line number to insert breakpoint at</param>
    public void ToggleBreakpoint(int line)
    {
      // Works by line: an existing breakpoint on that line is removed, otherwise one is added, and
      // each path raises its own event.
      for (int i = 0; i < breakpoints.Count; i++)
      {
        if (breakpoints[i].LineNumber == line)
        {
          RemoveBreakpoint(line);
          return;
        }
      }
      AddBreakpoint(line);
    }

    /// <summary>
    /// Remove Breakpoint at Line
    /// </summary>
    /// <param name="line">Line number to remove breakpoint from</param>
    public void RemoveBreakpoint(int Line)
    {
      // Removes the first match only; AddBreakpoint allows one breakpoint per line, so there is no
      // second. A line with no breakpoint is ignored and no event is raised.
      for (int i = 0; i < breakpoints.Count; i++)
      {
        if (breakpoints[i].LineNumber == Line)
        {
          IBreakpointLocation location = breakpoints[i];
          breakpoints.RemoveAt(i);
          FireBreakpointRemoved(this, location);
          return;
        }
      }
    }

    /// <summary>
    /// Add Breakpoint at Line
    /// </summary>
    /// <param name="line">Line number to insert breakpoint at</param>
    public void AddBreakpoint(int line)
    {
      // A line that already has a breakpoint is left as it is, and no event is raised.
      for (int i = 0; i < breakpoints.Count; i++)
      {
        if (breakpoints[i].LineNumber == line)
        {
          return;
        }
      }
      BreakpointLocation location = null;
      // While a run is active, the location is tied to the text of the pipeline's last command,
      // the Debug script call. Otherwise it has no source until StartDebugThread rebuilds it.
      if(this.PSDPSHost!=null && this.PSDPSHost.Pipeline!=null)
      {
        location = new BreakpointLocation(line, this.PSDPSHost.Pipeline.Commands[this.PSDPSHost.Pipeline.Commands.Count - 1].CommandText);
      }
      else{
        location = new BreakpointLocation(line, null);
      }
      // Lines without a statement in the last run stay disabled. Before any run codeLines is
      // empty, so every new breakpoint starts disabled and is checked again at the next start.
      if (codeLines.IndexOf(location.LineNumber) < 0)
      {
        location.Enabled = false;
      }
      breakpoints.Add(location);
      FireBreakpointAdded(this, location);
    }

    /// <summary>
    /// Get Lines where breakpoint is currently set
    /// </summary>
    /// <returns>IBreakpointLocation list</returns>
    public List<IBreakpointLocation> GetBreakpoints()
    {
      // Sorts the live list in place, then returns a copy so callers cannot change the debugger's
      // own list.
      breakpoints.Sort(new BreakpointLocation.BreakpointLocationComparer());
      return new List<IBreakpointLocation>(breakpoints);
    }

    /// <summary>
    /// find out if there is a break point at the given line
    /// </summary>
    /// <param name="line">line to try</param>
    /// <returns>the break point position at the given line, if not found null</returns>
    public IBreakpointLocation GetBreakpointAt(int line)
    {
      for (int i = 0; i < breakpoints.Count; i++)
      {
        if (breakpoints[i].LineNumber == line)
        {
          return breakpoints[i];
        }
      }
      return null;
    }

    /// <summary>
    /// Step Into
    /// </summary>
    public void StepInto()
    {
      // Clears any scope limit, turns on stepMode and releases the oldest waiting pause; with
      // nothing paused, only the mode changes.
      stepOverMaxBreakLevel = -1;
      this.stepMode = true;
      if (this.breakpointed.Count > 0)
      {
        this.breakpointed[0].Resume();
      }
    }

    /// <summary>
    /// Step Over
    /// </summary>
    public void StepOver()
    {
      // Turns stepMode off. If paused at a location, it sets the scope limit to the pause's depth,
      // so CheckStepOverLevel accepts statements at that depth or shallower; with no current
      // location, the limit is left as it was. breakpointed[0] must be a BreakpointInfo here.
      stepMode = false;
      if (this.currentBreakpoint != null)
      {
        if (breakpointed.Count > 0)
        {
          this.stepOverMaxBreakLevel = (breakpointed[0] as BreakpointInfo).ScopeDepth;
        }
        else
        {
          this.stepOverMaxBreakLevel = -1;
        }
      }
      if (this.breakpointed.Count > 0)
      {
        this.breakpointed[0].Resume();
      }
    }

    /// <summary>
    /// Step Out
    /// </summary>
    public void StepOut()
    {
      // Like StepOver but one scope shallower: a pause at depth 5 sets limit 4, so statements at
      // depth 5 no longer pass CheckStepOverLevel. The setter raises any result below 3 to 3.
      stepMode = false;
      if (this.currentBreakpoint != null)
      {
        if (breakpointed.Count > 0)
        {
          this.stepOverMaxBreakLevel = (breakpointed[0] as BreakpointInfo).ScopeDepth - 1;
        }
        else
        {
          this.stepOverMaxBreakLevel = -1;
        }
      }
      if (this.breakpointed.Count > 0)
      {
        this.breakpointed[0].Resume();
      }
    }

    /// <summary>
    /// Resume Script Execution
    /// </summary>
    public void Resume()
    {
      // Clears both stepping controls, then releases the oldest waiting pause.
      stepOverMaxBreakLevel = -1;
      stepMode = false;
      if (this.breakpointed.Count > 0)
      {
        this.breakpointed[0].Resume();
      }
    }

    /// <summary>
    /// Stop debugging
    /// </summary>
    public void Stop()
    {
      // Setting both handles wakes StartDebugThread's wait with index 0, which starts the
      // teardown. The pipeline's streams are closed, and Resume releases a paused statement so the
      // script thread is not left blocked. This needs an active run, since the pipeline field is
      // used directly.
      this.currentBreakpoint = null;
      if (this.waitHandlers != null && this.waitHandlers.Length > 0)
      {
        for (int i = 0; i < this.waitHandlers.Length; i++)
        {
          if (this.waitHandlers[i] != null)
          {
            (this.waitHandlers[i] as AutoResetEvent).Set();
          }
        }
      }
      this.stepMode = false;
      this.pipeline.Error.Close();
      this.pipeline.Output.Close();
      this.pipeline.Input.Close();
      Resume();
    }

    /// <summary>
    /// The second wait handle, or null when no run is active; Start, IsRunning and ProcessCommand
    /// treat null as not running.
    /// </summary>
    internal AutoResetEvent StopWaitAndExit
    {
      get
      {
        if (this.waitHandlers != null && this.waitHandlers.Length > 1 && this.waitHandlers[1] != null)
        {
          return this.waitHandlers[1] as AutoResetEvent;
        }
        return null;
      }
    }

    internal bool StepMode { get { return this.stepMode; } }
    /// <summary>
    /// True only when a limit is set and ScopeDepth is at or below it. Example: limit 3 gives true
    /// for depth 3 and false for depth 4; limit -1 gives false for every depth.
    /// </summary>
    internal bool CheckStepOverLevel(int ScopeDepth)
    {
      if (this.stepOverMaxBreakLevel >= 0 && this.stepOverMaxBreakLevel >= ScopeDepth)
      {
        return true;
      }

      return false;
    }
    /// <summary>
    /// Executes the BarCommand
    /// </summary>
    /// <param name="command">Command to execute</param>
    public void ProcessCommand(BarCommand command)
    {
      // The stepping and resume commands start a new run when none is active, instead of stepping.
      switch (command)
      {
        case BarCommand.Start:
          {
            Start();
          }
          break;
        case BarCommand.StartWithoutDebug:
          {
            StartWithoutDebug();
          }
          break;
        case BarCommand.StepInto:
          {
            if (this.StopWaitAndExit == null)
            {
              this.Start();
              break;
            }
            StepInto();
          }
          break;
        case BarCommand.StepOut:
          {
            if (this.StopWaitAndExit == null)
            {
              this.Start();
              break;
            }
            StepOut();
          }
          break;
        case BarCommand.StepOver:
          {
            if (this.StopWaitAndExit == null)
            {
              this.Start();
              break;
            }
            StepOver();
          }
          break;
        case BarCommand.Resume:
          {
            if (this.StopWaitAndExit == null)
            {
              this.Start();
              break;
            }
            Resume();
          }
          break;
        case BarCommand.Stop:
          {
            // Stop is applied only to an active run, but DebugEnded is always raised one second
            // later from a background thread, so it is raised even when nothing was running.
            if (this.StopWaitAndExit != null)
            {
              Stop();
            }
            ThreadStart stopThread = delegate()
            {
              Thread.Sleep(1000);
              FireDebugEnded(this, DebuggerStateChangedEventArgs.Empty);
            };
            (new Thread(stopThread) { IsBackground = true }).Start();

          }

          break;
        default:
          break;
      }
    }

    #region debug control engine

    /// <summary>
    /// Stopped and Completed set handle 0, which ends the wait loop. Failed is handled after the
    /// switch: the reason's ErrorRecord, or a new one that wraps a plain exception, goes through
    /// ProcessErrorOutPut, and Stop then signals shutdown.
    /// </summary>
    void pipeline_StateChanged(object sender, PipelineStateEventArgs e)
    {
      switch (e.PipelineStateInfo.State)
      {
        case PipelineState.Stopped:
        case PipelineState.Completed:
          if (this.waitHandlers != null && this.waitHandlers.Length > 0)
          {
            if (this.waitHandlers[0] != null)
            {
              (this.waitHandlers[0] as AutoResetEvent).Set();
            }
          }
          break;
        case PipelineState.Running:
          FireDebugStarted(this, DebuggerStateChangedEventArgs.Empty);
          break;
        case PipelineState.Stopping:
          break;
        default:
          break;
      }
      if (e.PipelineStateInfo.State == PipelineState.Failed)
      {
        // CommandNotFoundException and ParseException both derive from RuntimeException, so these
        // three branches take the reason's own ErrorRecord in the same way.
        if (e.PipelineStateInfo.Reason is CommandNotFoundException)
        {
          Collection<PSObject> newObjects = new Collection<PSObject>();
          ErrorRecord errRecord = (e.PipelineStateInfo.Reason as CommandNotFoundException).ErrorRecord;
          newObjects.Add(PSObject.AsPSObject(errRecord));
          ProcessErrorOutPut(newObjects);

          Stop();
        }
        else if (e.PipelineStateInfo.Reason is ParseException)
        {
          Collection<PSObject> newObjects = new Collection<PSObject>();
          ErrorRecord errRecord = (e.PipelineStateInfo.Reason as ParseException).ErrorRecord;
          newObjects.Add(PSObject.AsPSObject(errRecord));
          ProcessErrorOutPut(newObjects);

          Stop();
        }
        else if (e.PipelineStateInfo.Reason is RuntimeException)
        {

          Collection<PSObject> newObjects = new Collection<PSObject>();
          ErrorRecord errRecord = (e.PipelineStateInfo.Reason as RuntimeException).ErrorRecord;
          newObjects.Add(PSObject.AsPSObject(errRecord));
          ProcessErrorOutPut(newObjects);

          Stop();
        }
        else
        {
          Collection<PSObject> newObjects = new Collection<PSObject>();
          ErrorRecord errRecord = new ErrorRecord(e.PipelineStateInfo.Reason, string.Empty, ErrorCategory.NotSpecified, null);
          errRecord.ErrorDetails = new ErrorDetails(e.PipelineStateInfo.Reason.Message);
          newObjects.Add(PSObject.AsPSObject(errRecord));
          ProcessErrorOutPut(newObjects);

          Stop();
        }
      }
    }
    void Error_DataReady(object sender, EventArgs e)
    {
      try
      {
        // Reads whatever error objects are available and forwards them unchanged as output. Any
        // failure is swallowed, so this pipeline callback does not throw.
        Collection<object> errorObjects = (sender as PipelineReader<object>).NonBlockingRead();
        List<object> processedList = new List<object>();
        this.AddToOutPut(new List<object>(errorObjects));

        FireWriteToOutPut(this, processedList);

      }
      catch { }
    }
    /// <summary>
    /// Wraps one object in a one-element list; when given a list, handlers receive that list as the
    /// single element.
    /// </summary>
    public void WriteData(object de)
    {
      this.AddToOutPut(new List<object>(new object[] { de }));
    }
    void Output_DataReady(object sender, EventArgs e)
    {

      // NonBlockingRead returns what is buffered at this moment, possibly nothing; ProcessOutPut
      // ignores an empty batch.
      Collection<PSObject> outObjects = (sender as PipelineReader<PSObject>).NonBlockingRead();
      ProcessOutPut(outObjects);

    }

    /// <summary>
    /// Unlike ProcessErrorOutPut, ordinary objects are collected and written once as a single list.
    /// Each visible error is written on its own in red, and the errors are then raised as error
    /// pauses in order.
    /// </summary>
    private void ProcessOutPut(Collection<PSObject> objects)
    {
      if (objects.Count > 0)
      {

        List<object> processedGeneral = new List<object>();
        List<ErrorRecord> errorRecords = new List<ErrorRecord>();
        foreach (PSObject current in objects)
        {
          if (current != null)
          {
            if (current.BaseObject is ErrorRecord)
            {
              ErrorRecord errorRecord = current.BaseObject as ErrorRecord;
              if (!(errorRecord.Exception is HiddenException))
              {
                WriteData(new ColorData(System.ConsoleColor.Red, System.ConsoleColor.Black, current));
                errorRecords.Add(errorRecord);
              }
            }
            else
            {
              processedGeneral.Add(current);
            }
          }
        }
        if (processedGeneral.Count > 0)
        {
          WriteData(processedGeneral);
        }
        foreach (ErrorRecord errorRecord in errorRecords)
        {
          using (ErrorInfo currentErrorRecord = new ErrorInfo((errorRecord.InvocationInfo != null) ? (errorRecord.InvocationInfo.ScriptLineNumber - 1) : 0, Pipeline, BreakpointReason.Error, errorRecord))
          {
            try
            {
              currentErrorRecord.FireErrorRaisedAndWait(new ErrorRaisedEventHandler(psdPSHost_ErrorRaised), this);
            }
            finally
            {
              FireResumeFromBreakpoint(this, currentErrorRecord.BreakpointInfo());
            }
          }
        }
      }
    }
    void runspace_StateChanged(object sender, RunspaceStateEventArgs e)
    {
      // When the runspace closes, the current location is cleared and DebugEnded is raised.
      if ((sender as Runspace).RunspaceStateInfo.State == RunspaceState.Closed)
      {
        this.currentBreakpoint = null;
        FireDebugEnded(this, DebuggerStateChangedEventArgs.Empty);
      }

    }

    void psdPSHost_WriteToOutPut(object sender, List<object> data)
    {
      FireWriteToOutPut(this, data);
    }

    void psdPSHost_ResumeFromBreakpoint(object sender, IBreakPointInfo breakpointInfo)
    {
      // The location is cleared before the queue entry is removed and ResumeFromBreakpoint is
      // raised.
      this.currentBreakpoint = null;
      FireResumeFromBreakpoint(this, breakpointInfo);
    }

    internal void psdPSHost_BreakpointHit(object sender, IBreakPointInfo breakpointInfo)
    {
      // Each host pause clears the step limit, joins the end of the queue and becomes the current
      // location before subscribers hear of it.
      stepOverMaxBreakLevel = -1;
      this.breakpointed.Add(breakpointInfo);
      this.currentBreakpoint = breakpointInfo.Location;
      FireBreakpointHit(this, breakpointInfo);
    }

    internal void psdPSHost_ErrorRaised(object sender, IErrorInfo errorInfo)
    {
      // Error pauses are queued and made current just like breakpoint hits, so the step and resume
      // commands release them the same way.
      stepOverMaxBreakLevel = -1;
      this.breakpointed.Add((errorInfo as ErrorInfo).BreakpointInfo());
      this.currentBreakpoint = (errorInfo as ErrorInfo).BreakpointInfo().Location;
      FireErrorRaised(this, errorInfo);
    }
    /// <summary>
    /// Win32 GetShortPathName: fills buffer with the short form of longPath and returns its length,
    /// the required size when bufferSize is too small, or 0 on failure.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern int GetShortPathName(
   string longPath,
   StringBuilder buffer,
      int bufferSize
  );

    #endregion

    #region IDisposeable
    private event EventHandler disposed;
    /// <summary>
    /// Called when the class is disposed
    /// </summary>
    public event EventHandler Disposed
    {
      add
      {
        this.disposed -= value;
        this.disposed = (EventHandler)Delegate.Combine(this.disposed, value);
      }
      remove { this.disposed = (EventHandler)Delegate.Remove(this.disposed, value); }
    }

    /// <summary>
    /// Dispose this class
    /// </summary>
    public void Dispose()
    {
      // disposing
      if (this.disposed != null)
      {
        // Disposed is raised before the host is released; only the host is disposed here, not the
        // debug thread, pipeline or runspace.
        this.disposed(this, EventArgs.Empty);
      }

      if (psdPSHost != null)
      {
        psdPSHost.Dispose();
        psdPSHost = null;
      }
    }
    #endregion

    /// <summary>
    /// Indicates if the debugger is currently running
    /// </summary>
    public bool IsRunning()
    {
      // True from the creation of the wait handles in StartDebugThread until its cleanup clears
      // them.
      return this.StopWaitAndExit != null;
    }

    private Pipeline pipeline;
    /// <summary>
    /// the Pipeline being debugged
    /// </summary>
    public Pipeline Pipeline
    {
      get { return this.pipeline; }
      set { this.pipeline = value; }
    }
    private Runspace runspace;
    /// <summary>
    /// the Runspace being debugged
    /// </summary>
    public Runspace CurrentRunspace
    {
      get { return this.runspace; }
      set { this.runspace = value; }
    }
    /// <summary>
    /// the PSDebugPSHost used in this debug process
    /// </summary>
    public PSDPSHost PSDPSHost { get { return this.psdPSHost; } }

    /// <summary>
    /// the console raw UI of the session's host, when its I/O is this process's console or a PSDConsole
    /// </summary>
    public PSHostRawUserInterface ConsoleRawUserInterface { get; set; }

    /// <summary>
    /// Set when the host or an error pauses, and cleared on resume, on Stop and when the runspace
    /// closes. StepOver and StepOut set a scope limit only when it is non-null.
    /// </summary>
    private IBreakpointLocation currentBreakpoint;
    /// <summary>
    /// the current break Point
    /// </summary>
    public IBreakpointLocation CurrentBreakpoint
    {
      get { return this.currentBreakpoint; }
    }

    /// <summary>
    /// Null between runs; StartDebugThread runs a script only when this is null, and disposes it
    /// afterwards.
    /// </summary>
    private PSDPSHost psdPSHost;
    /// <summary>
    /// the debugger thread
    /// </summary>
    Thread DebugThread;

    private string sourceFile;
    /// <summary>
    /// the file of the script
    /// </summary>
    public string SourceFile
    {
      get { return this.sourceFile; }
      set { this.sourceFile = value; }
    }

    private GetSourceEventHandler getSource;
    /// <summary>
    /// Called when debugger needs the source code
    /// </summary>
    public event GetSourceEventHandler GetSource
    {
      add
      {
        this.getSource -= value;
        this.getSource = (GetSourceEventHandler)Delegate.Combine(this.getSource, value);
      }
      remove { this.getSource = (GetSourceEventHandler)Delegate.Remove(this.getSource, value); }
    }
    /// <summary>
    /// Called synchronously on the caller's thread; with no subscriber, the source is null.
    /// </summary>
    private void FireGetSource(IDebugger sender, out string result)
    {
      if (getSource != null)
      {
        getSource(this, out result);
      }
      else
      {
        result = null;
      }
    }

    private EventHandler setBreakpointOnStartup;
    /// <summary>
    /// Fired when the debugger starts, so the breakpoints can be set prior to processing.
    /// </summary>
    public event EventHandler SetBreakpointOnStartup
    {
      add
      {
        this.setBreakpointOnStartup -= value;
        this.setBreakpointOnStartup = (EventHandler)Delegate.Combine(this.setBreakpointOnStartup, value);
      }
      remove { this.setBreakpointOnStartup = (EventHandler)Delegate.Remove(this.setBreakpointOnStartup, value); }
    }
    /// <summary>
    /// Raised synchronously on the debug thread without invoker marshaling, so handlers finish
    /// before the script is read.
    /// </summary>
    private void FireSetBreakpointOnStartup(object sender, EventArgs e)
    {
      if (this.setBreakpointOnStartup != null)
      {
        this.setBreakpointOnStartup(sender, e);
      }
    }

    private BreakPointPositionChangedEventHandler breakPointPositionChanged;
    public event BreakPointPositionChangedEventHandler BreakPointPositionChanged
    {
      add
      {
        this.breakPointPositionChanged -= value;
        this.breakPointPositionChanged = (BreakPointPositionChangedEventHandler)Delegate.Combine(this.breakPointPositionChanged, value);
      }
      remove { this.breakPointPositionChanged = (BreakPointPositionChangedEventHandler)Delegate.Remove(this.breakPointPositionChanged, value); }
    }
    /// <summary>
    /// This and the three Fire methods below raise their events directly on the calling thread,
    /// without the invoker check the other Fire methods use.
    /// </summary>
    private void FireBreakPointPositionChanged(int oldBreakpointLocation, int newBreakpointLocation)
    {
      if (this.breakPointPositionChanged != null)
      {
        this.breakPointPositionChanged(this, oldBreakpointLocation, newBreakpointLocation);
      }
    }

    private SetCurrentStatementSpanIndicatorEventHandler setCurrentStatementSpanIndicator;
    public event SetCurrentStatementSpanIndicatorEventHandler SetCurrentStatementSpanIndicator
    {
      add
      {
        this.setCurrentStatementSpanIndicator -= value;
        this.setCurrentStatementSpanIndicator = (SetCurrentStatementSpanIndicatorEventHandler)Delegate.Combine(this.setCurrentStatementSpanIndicator, value);
      }
      remove { this.setCurrentStatementSpanIndicator = (SetCurrentStatementSpanIndicatorEventHandler)Delegate.Remove(this.setCurrentStatementSpanIndicator, value); }
    }
    private void FireSetCurrentStatementSpanIndicator(object sender, int line)
    {
      if (this.setCurrentStatementSpanIndicator != null)
      {
        this.setCurrentStatementSpanIndicator(this, line);
      }
    }

    private SetMouseCursorEventHandler setMouseCursor;
    public event SetMouseCursorEventHandler SetMouseCursor
    {
      add
      {
        this.setMouseCursor -= value;
        this.setMouseCursor = (SetMouseCursorEventHandler)Delegate.Combine(this.setMouseCursor, value);
      }
      remove { this.setMouseCursor = (SetMouseCursorEventHandler)Delegate.Remove(this.setMouseCursor, value); }
    }
    private void FireSetMouseCursor(object sender, System.Windows.Forms.Cursor cursor)
    {
      if (this.setMouseCursor != null)
      {
        this.setMouseCursor(this, cursor);
      }
    }

    private SetBreakPointEventHandler setBreakPoint;
    public event SetBreakPointEventHandler SetBreakPoint
    {
      add
      {
        this.setBreakPoint -= value;
        this.setBreakPoint = (SetBreakPointEventHandler)Delegate.Combine(this.setBreakPoint, value);
      }
      remove { this.setBreakPoint = (SetBreakPointEventHandler)Delegate.Remove(this.setBreakPoint, value); }
    }
    private void FireSetBreakPoint(object sender, int line)
    {
      if (this.setBreakPoint != null)
      {
        this.setBreakPoint(this, line);
      }
    }

    public ITracert Tracert
    {
      get
      {
        throw new Exception("The method or operation is not implemented.");
      }
      set
      {
        throw new Exception("The method or operation is not implemented.");
      }
    }

    /// <summary>
    /// Text appended after a space to both the start command and the Debug call at the next run;
    /// null or empty adds nothing.
    /// </summary>
    public string Arguments
    {
      get
      {
        return this.arguments;
      }
      set
      {
        this.arguments = value;
      }
    }
    public string arguments;
  }
}
