/*
 * Implements the PowerShell host for the debugger. It reports fixed identity values, gives the
 * engine one PSDPSHostUserInterface that is built on first use, and relays that interface's
 * breakpoint, resume and output events to subscribers. Subscribers attach through the internal
 * events. Each handler is recorded in a private synchronized delegate and is also attached to the
 * interface if the interface already exists; when UI first builds the interface, it copies over
 * whatever handlers were recorded before. The constructor sets either the debugger or a console
 * raw interface, and the interface later picks its raw UI from whichever one is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Runtime.CompilerServices;
using Debugger.Common;
using System.ComponentModel;

namespace PowerShell.Debugger
{
  //This class defines the host application itself.
  public class PSDPSHost : PSHost, IDisposable
  {
    #region EventDefine
    /// <summary>
    /// Combined delegate of every BreakpointHit subscriber. UI copies it onto the interface when it
    /// creates the interface, and Dispose detaches it again.
    /// </summary>
    private BreakpointHitEventHandler breakpointHitHandler;
    /// <summary>
    /// 當命中斷點時
    /// </summary>
    private event BreakpointHitEventHandler breakpointHit
    {
        // Synchronized on the instance, so two threads subscribing or unsubscribing at once cannot
        // both read the old delegate and lose one of the handlers when they recombine it.
        [MethodImpl(MethodImplOptions.Synchronized)]
        add
        {
            breakpointHitHandler = (BreakpointHitEventHandler)Delegate.Combine(breakpointHitHandler, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove
        {
            breakpointHitHandler = (BreakpointHitEventHandler)Delegate.Remove(breakpointHitHandler, value);
        }
    }
    /// <summary>
    /// 當命中斷點時
    /// </summary>
    internal event BreakpointHitEventHandler BreakpointHit
    {
        // Records the handler for an interface created later and, if the interface already exists,
        // attaches it there too. A handler therefore reaches the interface once, whether it
        // subscribes before or after the first UI read.
        add { breakpointHit += value; if (myPSHostUserInterface != null) myPSHostUserInterface.BreakpointHit += value; }
        remove { breakpointHit -= value; if (myPSHostUserInterface != null) myPSHostUserInterface.BreakpointHit -= value; }
    }

    /// <summary>
    /// Combined resume handlers, copied onto the interface by UI and detached by Dispose, in the
    /// same way as the breakpoint handlers.
    /// </summary>
    private ResumeFromBreakpointEventHandler resumeFromBreakpointHandler;
    /// <summary>
    /// 當從斷點繼續執行時
    /// </summary>
    private event ResumeFromBreakpointEventHandler resumeFromBreakpoint
    {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add
        {
            resumeFromBreakpointHandler = (ResumeFromBreakpointEventHandler)Delegate.Combine(resumeFromBreakpointHandler, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove
        {
            resumeFromBreakpointHandler = (ResumeFromBreakpointEventHandler)Delegate.Remove(resumeFromBreakpointHandler, value);
        }
    }
    /// <summary>
    /// 當從斷點繼續執行時
    /// </summary>
    internal event ResumeFromBreakpointEventHandler ResumeFromBreakpoint
    {
        // Uses the same two-way registration as BreakpointHit, for the event raised when a stopped
        // script continues.
        add { resumeFromBreakpoint += value; if (myPSHostUserInterface != null) myPSHostUserInterface.ResumeFromBreakpoint += value; }
        remove { resumeFromBreakpoint -= value; if (myPSHostUserInterface != null) myPSHostUserInterface.ResumeFromBreakpoint -= value; }
    }

    /// <summary>
    /// Combined output handlers. Writes that do not go into a console buffer reach subscribers
    /// through this delegate once it is copied onto the interface.
    /// </summary>
    private WriteToOutPutEventHandler writeToOutPutHandler;
    /// <summary>
    /// 當寫入輸出時
    /// </summary>
    private event WriteToOutPutEventHandler writeToOutPut
    {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add
        {
            writeToOutPutHandler = (WriteToOutPutEventHandler)Delegate.Combine(writeToOutPutHandler, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove
        {
            writeToOutPutHandler = (WriteToOutPutEventHandler)Delegate.Remove(writeToOutPutHandler, value);
        }
    }
    /// <summary>
    /// 當寫入輸出時
    /// </summary>
    internal event WriteToOutPutEventHandler WriteToOutPut
    {
        // Uses the same two-way registration as the other events, so output subscribers added at
        // any time see the interface's writes.
        add { writeToOutPut += value; if (myPSHostUserInterface != null) myPSHostUserInterface.WriteToOutPut += value; }
        remove { writeToOutPut -= value; if (myPSHostUserInterface != null) myPSHostUserInterface.WriteToOutPut -= value; }
    }
    #endregion

    #region 成員
    /// <summary>
    /// Generated once when the host is built and kept for its whole life; InstanceId returns this
    /// same value on every read.
    /// </summary>
    private Guid instanceId = System.Guid.NewGuid();
    private ComponentCollection containter;
    /// <summary>
    /// Only one of these two fields is set, depending on which constructor ran. The interface's
    /// RawUI checks the console interface first, then the debugger's own console interface.
    /// </summary>
    private PSDebugger psDebugger;
    private ConsolePSDPSHostRawUserInterface consolePSDPSHostRawUserInterface;
    private Runspace runspace;
    /// <summary>
    /// Set from outside. WriteDebugLine passes it to BreakpointInfo to get the scope depth and to
    /// build the stop.
    /// </summary>
    private Pipeline pipeline;
    private PSDPSHostUserInterface myPSHostUserInterface;//PSDPS HOST的介面
    #endregion

    #region 建構式
    /// <summary>
    /// Leaves the console raw interface null, so the user interface takes its raw UI from this
    /// debugger.
    /// </summary>
    public PSDPSHost(PSDebugger psDebugger)
    {
        this.psDebugger = psDebugger;
    }
    /// <summary>
    /// Leaves the debugger null. Trace lines are then printed as debug text and never stop the
    /// script.
    /// </summary>
    public PSDPSHost(ConsolePSDPSHostRawUserInterface consolePSDPSHostRawUserInterface)
    {
        this.consolePSDPSHostRawUserInterface = consolePSDPSHostRawUserInterface;
    }
    #endregion

    #region 屬性
    /// <summary>
    /// 組件容器
    /// </summary>
    public ComponentCollection Containter
    {
        get
        {
            // Created empty on first read so callers never get null; nothing in this class adds
            // components to it.
            if (containter == null)
            {
                containter = new ComponentCollection(new IComponent[0]);
            }
            return containter;
        }
    }

    /// <summary>
    /// psDebugger
    /// </summary>
    internal PSDebugger PSDebugger
    {
        get { return psDebugger; }
    }

    /// <summary>
    /// ConsolePSDPSHostRawUserInterface
    /// </summary>
    public ConsolePSDPSHostRawUserInterface ConsolePSDPSHostRawUserInterface
    {
        get { return consolePSDPSHostRawUserInterface; }
    }
    #endregion

    #region 繼承自PSHost
    /// <summary>
    /// 當前文化提示
    /// </summary>
    public override System.Globalization.CultureInfo CurrentCulture
    {
        get { return System.Globalization.CultureInfo.CurrentCulture; }
    }

    /// <summary>
    /// 當前文化UI
    /// </summary>
    public override System.Globalization.CultureInfo CurrentUICulture
    {
        get { return System.Globalization.CultureInfo.CurrentUICulture; }
    }

    /// <summary>
    /// Runspace
    /// </summary>
    public System.Management.Automation.Runspaces.Runspace Runspace
    {
        get { return runspace; }
        set
        {
            // Only swaps the stored reference; the previous runspace is not closed or disposed
            // here.
            if (!ReferenceEquals(runspace, value))
            {
                runspace = value;
            }
        }
    }
    /// <summary>
    /// 管道
    /// </summary>
    public Pipeline Pipeline
    {
        set { pipeline = value; }
        get { return pipeline; }
    }

    /// <summary>
    /// 返回該主持程序的名稱
    /// </summary>
    public override string Name
    {
        get { return "welleLio PowerShell Debugger"; }
    }

    /// <summary>
    /// 返回該主持程序實例的標識
    /// </summary>
    public override System.Guid InstanceId
    {
        get { return instanceId; }
    }

    /// <summary>
    /// UI
    /// </summary>
    public override System.Management.Automation.Host.PSHostUserInterface UI
    {
        get
        {
            // The interface is built once. It takes the handler lists recorded so far, and later
            // subscriptions reach it directly through the internal events. Example: a
            // BreakpointHit handler added before the engine first reads UI is carried over at this
            // point.
            if (myPSHostUserInterface == null)
            {
                myPSHostUserInterface = new PSDPSHostUserInterface(this);
                myPSHostUserInterface.BreakpointHit += breakpointHitHandler;
                myPSHostUserInterface.ResumeFromBreakpoint += resumeFromBreakpointHandler;
                myPSHostUserInterface.WriteToOutPut += writeToOutPutHandler;
            }
            return myPSHostUserInterface;
        }
    }

    /// <summary>
    /// 版本
    /// </summary>
    public override Version Version
    {
        // Returns a new Version object on every read, always 1.0.0.0.
        get { return new Version(1, 0, 0, 0); }
    }

    /// <summary>
    /// 此方法目前不受支持
    /// </summary>
    public override void EnterNestedPrompt()
    {
    }

    /// <summary>
    /// 此方法目前不受支持
    /// </summary>
    public override void ExitNestedPrompt()
    {
    }

    /// <summary>
    /// 正在通知的主持程式，它一直是在執行開始
    /// </summary>
    public override void NotifyBeginApplication()
    {

    }

    /// <summary>
    /// 正在通知主持程式，它一直是的執行結束
    /// </summary>
    public override void NotifyEndApplication()
    {
    }

    /// <summary>
    /// 請求主持程序退出
    /// </summary>
    /// <param name="exitCode"></param>
    public override void SetShouldExit(int exitCode)
    {
      // Nothing exits here; the code is only reported through WriteDebugLine. That text does not
      // match the trace pattern, so it is printed as a debug message. Example: exit code 3 becomes
      // the output line "DEBUG: ExitCode: 3".
      UI.WriteDebugLine("ExitCode: " + exitCode.ToString());
    }
    #endregion

    #region Dispose
    private event System.EventHandler disposed;
    /// <summary>
    /// 當該組件將處置時發生
    /// </summary>
    public event System.EventHandler Disposed
    {
        // Removing before adding keeps a handler from being registered twice, so it runs once per
        // Dispose however many times it subscribes.
        add
        {
            disposed -= value;
            disposed += value;
        }
        remove { disposed -= value; }
    }
    /// <summary>
    /// Raises Disposed first, while the interface still exists, then detaches the recorded handlers
    /// and disposes the interface. A second call only raises Disposed again, because the interface
    /// reference is already null.
    /// </summary>
    public void Dispose()
    {
        if (disposed != null)
            disposed(this, EventArgs.Empty);

        if (myPSHostUserInterface != null)
        {
            myPSHostUserInterface.BreakpointHit -= breakpointHitHandler;
            myPSHostUserInterface.ResumeFromBreakpoint -= resumeFromBreakpointHandler;
            myPSHostUserInterface.WriteToOutPut -= writeToOutPutHandler;
            myPSHostUserInterface.Dispose();
            myPSHostUserInterface = null;
        }
    }
    #endregion
  }
}
