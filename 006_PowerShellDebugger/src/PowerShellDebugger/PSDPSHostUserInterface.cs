/*
 * Routes everything the PowerShell engine writes or reads through the host. RawUI picks the raw
 * interface once: the host's console interface, else the debugger's console interface, else a new
 * buffer bound to the debugger. Writes go into the buffer through WriteToConsole when the chosen
 * interface is that console buffer; otherwise they leave through the WriteToOutPut event.
 * WriteDebugLine turns traced statements of the debugged script into stops: it maps the trace to a
 * script line, chooses a reason, and blocks in BreakpointInfo until resumed, with
 * ResumeFromBreakpoint raised afterwards. Prompts are answered one line at a time through
 * ReadLine.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Text.RegularExpressions;
using Debugger.Common;
using PowerShellDebugger;

namespace PowerShell.Debugger
{
  /// <summary>
  /// The host's user interface: writes go to the debugger's output, or into a PSDConsole's buffer when the host
  /// has one; reads come from the raw UI, and each traced statement (WriteDebugLine) is where the debugger breaks.
  /// </summary>
  public class PSDPSHostUserInterface : PSHostUserInterface, IDisposable
  {
    /// <summary>
    /// Splits a trace message into its one-based line number (group 1) and its statement text
    /// (group 2). Example: "  7+  &gt;&gt;&gt;&gt; $y = f $x" gives "7" and "$y = f $x".
    /// </summary>
    private static readonly Regex traceLine = new Regex(@"^\s*(\d+)\+\s.*?>>>>\s?(.*)$");
    private PSDPSHost psdPSHost;
    /// <summary>
    /// Chosen once by RawUI and then reused; only the Console setter replaces it later.
    /// </summary>
    private PSHostRawUserInterface rawUI;
    /// <summary>
    /// Non-null only when the raw UI is a PSDPSHostRawUserInterface taken from the debugger or set
    /// through Console. RawUI == console is the test that sends writes into the buffer instead of
    /// the output event.
    /// </summary>
    private PSDPSHostRawUserInterface console;

    internal event BreakpointHitEventHandler BreakpointHit;
    internal event ResumeFromBreakpointEventHandler ResumeFromBreakpoint;
    internal event WriteToOutPutEventHandler WriteToOutPut;

    public PSDPSHostUserInterface(PSDPSHost psdPSHost)
    {
      this.psdPSHost = psdPSHost;
    }

    /// <summary>
    /// The console's raw UI when the host or its debugger was made for one, else the debugger's own buffer
    /// </summary>
    public override PSHostRawUserInterface RawUI
    {
      get
      {
        // In the last branch a new buffer is built but console stays null, so writes then go to
        // the WriteToOutPut event and not into that buffer.
        if (rawUI == null)
        {
          if (psdPSHost.ConsolePSDPSHostRawUserInterface != null)
          {
            rawUI = psdPSHost.ConsolePSDPSHostRawUserInterface;
          }
          else if (psdPSHost.PSDebugger != null && psdPSHost.PSDebugger.ConsoleRawUserInterface != null)
          {
            rawUI = psdPSHost.PSDebugger.ConsoleRawUserInterface;
            console = rawUI as PSDPSHostRawUserInterface;
          }
          else
          {
            PSDPSHostRawUserInterface raw = new PSDPSHostRawUserInterface();
            raw.PSDebugger = psdPSHost.PSDebugger;
            rawUI = raw;
          }
        }
        return rawUI;
      }
    }

    /// <summary>
    /// A PSDConsole's buffer, which this interface writes into and reads from
    /// </summary>
    internal PSDPSHostRawUserInterface Console
    {
      // Replaces the raw UI too, so from now on reads and writes use this buffer, even if RawUI
      // had already made its choice.
      set { rawUI = console = value; }
    }

    /// <summary>
    /// Writes the text into the console's buffer at its cursor, wrapping at its width, and moves the cursor after it
    /// </summary>
    private void WriteToConsole(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
    {
      // Holds the buffer's lock for the whole write, so the cursor read at the start is still
      // current when it is stored at the end.
      lock (console)
      {
        Coordinates cursor = console.CursorPosition;
        // The last column is never written: with a buffer 80 wide, text fills columns 0 to 78
        // before it wraps.
        int width = console.BufferSize.Width - 1;
        // Carriage returns are dropped, so the "\r\n" added by WriteLine counts as one line break.
        // A trailing newline leaves an empty last element, which only moves the cursor to column 0
        // of the next row.
        string[] lines = value.Replace("\r", "").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
          if (i > 0)
          {
            cursor = new Coordinates(0, cursor.Y + 1);
          }
          for (int start = 0; start < lines[i].Length; )
          {
            // A piece that ended exactly at the limit makes the next piece start on a new row.
            if (cursor.X >= width)
            {
              cursor = new Coordinates(0, cursor.Y + 1);
            }
            // Writes the largest piece that fits the rest of the row. Example: 79 usable columns,
            // the cursor at 70 and 20 characters left give a 9-character piece, then a wrap, then
            // the remaining 11.
            int length = Math.Min(width - cursor.X, lines[i].Length - start);
            console.SetBufferContents(cursor, console.NewBufferCellArray(new string[] { lines[i].Substring(start, length) }, foregroundColor, backgroundColor));
            cursor.X += length;
            start += length;
          }
        }
        console.CursorPosition = cursor;
      }
    }

    /// <summary>
    /// Subscribers get each write as a one-element list holding either the plain string or a
    /// ColorData; with no subscribers the text is dropped.
    /// </summary>
    private void FireWriteToOutPut(object data)
    {
      if (WriteToOutPut != null)
      {
        WriteToOutPut(this, new List<object>(new object[] { data }));
      }
    }

    public override string ReadLine()
    {
      // A console interface reads for itself. Any other raw UI is read as a
      // PSDPSHostRawUserInterface.
      if (RawUI is ConsolePSDPSHostRawUserInterface)
      {
        return (RawUI as ConsolePSDPSHostRawUserInterface).ReadLine();
      }
      string line = (RawUI as PSDPSHostRawUserInterface).ReadLine();
      if (RawUI == console)
      {
        // the console's Enter ends the line
        WriteLine();
      }
      return line;
    }

    public override void Write(string value)
    {
      // Uncolored text takes the buffer's current colors; on the event path it is sent as a bare
      // string with no colors.
      if (RawUI == console)
      {
        WriteToConsole(console.ForegroundColor, console.BackgroundColor, value);
      }
      else
      {
        FireWriteToOutPut(value);
      }
    }

    public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
    {
      if (RawUI == console)
      {
        WriteToConsole(foregroundColor, backgroundColor, value);
      }
      else
      {
        FireWriteToOutPut(new ColorData(foregroundColor, backgroundColor, value));
      }
    }

    public override void WriteLine(string value)
    {
      // The NewLine added here is what WriteToConsole turns into a single row break.
      Write(value + Environment.NewLine);
    }

    public override void WriteLine(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
    {
      Write(foregroundColor, backgroundColor, value + Environment.NewLine);
    }

    public override void WriteErrorLine(string value)
    {
      // Errors are red on black and, unlike warnings and verbose lines, get no prefix.
      WriteLine(ConsoleColor.Red, ConsoleColor.Black, value);
    }

    public override void WriteWarningLine(string message)
    {
      WriteLine(ConsoleColor.Yellow, ConsoleColor.Black, "WARNING: " + message);
    }

    public override void WriteVerboseLine(string message)
    {
      WriteLine(ConsoleColor.Yellow, ConsoleColor.Black, "VERBOSE: " + message);
    }

    public override void WriteProgress(long sourceId, ProgressRecord record)
    {
      // Progress is shown as a plain line of the record's text, with no progress bar.
      WriteLine(record.ToString());
    }

    /// <summary>
    /// A traced statement of the debugged script ("  7+  >>>> $y = f $x") is where the script may stop;
    /// other debug messages go to the output.
    /// </summary>
    public override void WriteDebugLine(string message)
    {
      PSDebugger psDebugger = psdPSHost.PSDebugger;
      Match match = traceLine.Match(message.TrimEnd());
      // Without a debugger, or when the message is not a trace line, it is printed as a yellow
      // "DEBUG: " line and nothing stops.
      if (psDebugger == null || !match.Success)
      {
        WriteLine(ConsoleColor.Yellow, ConsoleColor.Black, "DEBUG: " + message);
        return;
      }
      int line = int.Parse(match.Groups[1].Value) - 1;
      // A trace counts only when its statement text ends that script line. Example: scriptLines[6]
      // = "    $y = f $x  " matches "$y = f $x" once trailing spaces are trimmed.
      string[] scriptLines = psDebugger.scriptLines;
      // the start script and the debugger's own pipeline are traced too: only the script's lines count
      if (line >= scriptLines.Length || !scriptLines[line].TrimEnd().EndsWith(match.Groups[2].Value.TrimEnd()))
      {
        return;
      }
      BreakpointReason reason;
      IBreakpointLocation breakpoint = psDebugger.GetBreakpointAt(line);
      // Checked in this order: step mode stops on every script line; otherwise an enabled
      // breakpoint on this line stops; otherwise the step-over check must pass both for depth 0
      // and for the pipeline's current scope depth. If none of these applies, the statement runs
      // on.
      if (psDebugger.StepMode)
      {
        reason = BreakpointReason.StepInto;
      }
      else if (breakpoint != null && breakpoint.Enabled)
      {
        reason = BreakpointReason.BreakpointReached;
      }
      else if (psDebugger.CheckStepOverLevel(0) && psDebugger.CheckStepOverLevel(BreakpointInfo.GetScopeDepth(psdPSHost.Pipeline)))
      {
        reason = BreakpointReason.StepOver;
      }
      else
      {
        return;
      }
      // The using disposes the BreakpointInfo once the stop ends, and the finally raises
      // ResumeFromBreakpoint even if the wait throws.
      using (BreakpointInfo breakpointInfo = new BreakpointInfo(line, psdPSHost.Pipeline, reason))
      {
        try
        {
          // Blocks this script thread until the debugger resumes it.
          breakpointInfo.FireBreakpointHitAndWait(BreakpointHit, this, breakpointInfo);
        }
        finally
        {
          if (ResumeFromBreakpoint != null)
          {
            ResumeFromBreakpoint(this, breakpointInfo);
          }
        }
      }
    }

    /// <summary>
    /// Each field is answered by one ReadLine and stored as a string PSObject under the field's
    /// Name, whatever type the field asks for. If a Name repeats, the last answer is kept.
    /// </summary>
    public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
    {
      if (!string.IsNullOrEmpty(caption))
      {
        WriteLine(caption);
      }
      if (!string.IsNullOrEmpty(message))
      {
        WriteLine(message);
      }
      Dictionary<string, PSObject> results = new Dictionary<string, PSObject>();
      foreach (FieldDescription description in descriptions)
      {
        // Uses the label, or the name when the label is empty. Example: a field named Path with no
        // label is prompted as "Path: ".
        Write(string.IsNullOrEmpty(description.Label) ? description.Name + ": " : description.Label + ": ");
        results[description.Name] = new PSObject(ReadLine());
      }
      return results;
    }

    public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
    {
      // Caption and message are written even when empty or null, which gives blank lines.
      WriteLine(caption);
      WriteLine(message);
      for (int i = 0; i < choices.Count; i++)
      {
        // Ampersands mark hotkeys and are removed: "&Yes" is listed as "[0] Yes".
        WriteLine("[" + i + "] " + choices[i].Label.Replace("&", ""));
      }
      int choice;
      // Anything that is not a number in range falls back to the default. With three choices, "5"
      // or "yes" returns defaultChoice.
      return int.TryParse(ReadLine(), out choice) && choice >= 0 && choice < choices.Count ? choice : defaultChoice;
    }

    /// <summary>
    /// Only drops the host reference; the raw UI and the event handlers stay attached.
    /// </summary>
    public void Dispose()
    {
      psdPSHost = null;
    }
  }
}
