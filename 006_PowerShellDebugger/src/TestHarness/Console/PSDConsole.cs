/*
 * Shows a PowerShell host's raw console buffer in a scrollable WinForms control and turns mouse
 * and keyboard input into that host's read-key and read-line requests. Output takes this path:
 * AddDataToOutPut queues an object on LiveWriter, a looping script in a private runspace emits it,
 * the pipeline's DataReady handlers pass it to WriteData, and WriteData formats it through a
 * reflected out-line command whose host UI writes into RawUI. RawUI then raises
 * BufferContentsChanged, which invalidates the changed cells on the UI thread so OnPaint redraws
 * them. Read requests raised by RawUI wait in readKeys and readLines until the key and mouse
 * handlers complete them with Resume. Pixel and cell coordinates are converted through CharSize,
 * which OnPaint remeasures from the font on every paint.
 */
namespace PowerShellDebugger
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Management.Automation;
    using System.Management.Automation.Host;
    using System.Management.Automation.Runspaces;
    using System.Reflection;
    using System.Text;
    using System.Windows.Forms;
    using Debugger.Common;
    using Microsoft.PowerShell.Commands;
    using Microsoft.PowerShell.Commands.Internal.Format;
    using PowerShell.Debugger;
    using System.Threading;
    using Rectangle = System.Management.Automation.Host.Rectangle;
    using Size = System.Drawing.Size;

    internal class PSDConsole : ScrollableControl, ISupportInitialize
    {
        /// <summary>
        /// Owns CaretTimer, so disposing this container in Dispose also disposes the timer.
        /// </summary>
        private IContainer components;
        /// <summary>
        /// Ticks at the system caret blink interval and drives the caret blink in CaretTimer_Tick.
        /// </summary>
        private System.Windows.Forms.Timer CaretTimer;
        /// <summary>
        /// Toggled by the Insert key. When true, typed text overwrites the read line instead of
        /// being inserted, and the caret is drawn at half a cell high.
        /// </summary>
        private bool OverrideMode;
        /// <summary>
        /// Maps each of the sixteen ConsoleColor values to the RGB colour used for painting, so
        /// every lookup by a ConsoleColor finds an entry.
        /// </summary>
        private static Dictionary<ConsoleColor, Color> ConsoleColors;
        /// <summary>
        /// Created on first use by the RawUI getter and set back to null when it is disposed or
        /// when this control is disposed.
        /// </summary>
        private PSDPSHostRawUserInterface rawUI;
        private PSDebugger psdDebugger;
        private OutLineOutputCommand outLineOutputCommand;
        /// <summary>
        /// Private runspace that runs the output loop script and supplies the execution context for
        /// the out-line command.
        /// </summary>
        private Runspace WriteOutRunspace;
        /// <summary>
        /// Queue shared between AddDataToOutPut and the loop script, which sees it as $LiveWriter.
        /// </summary>
        private QueueConsoleWrite LiveWriter;
        /// <summary>
        /// True while the caret bar should be drawn on the next paint; flipped on each timer tick
        /// while input is pending.
        /// </summary>
        private bool ShowCaret;
        /// <summary>
        /// Holds the previous ShowCaret value, so the paint after a hide still redraws the cell the
        /// caret covered.
        /// </summary>
        private bool ClearCaretPlease;

        /// <summary>
        /// Pixel size of one buffer cell. This starting value is used only until the first OnPaint
        /// measures the real font.
        /// </summary>
        private SizeF CharSize = new SizeF(10.466471f, 13.8359375f);
        /// <summary>
        /// Pending read-key requests in arrival order; only the head of the queue is served.
        /// </summary>
        private Queue<ReadKeyArgs> readKeys = new Queue<ReadKeyArgs>();
        /// <summary>
        /// Pending read-line requests in arrival order; typed text always edits the head request.
        /// </summary>
        private Queue<ReadLineArgs> readLines = new Queue<ReadLineArgs>();
        // a key-down read waits for its key's character (OnKeyPress), or for the key's release when it has none
        private ReadKeyArgs keyDownRead;
        /// <summary>
        /// Character from the most recent KeyPress. OnKeyDown resets it to '\0', so a key-up read
        /// reports the character of the current key only.
        /// </summary>
        private char keyChar;

        /// <summary>
        /// Selection corners in content pixels, with the scroll offset removed so they stay fixed
        /// while scrolling; int.MinValue on both points means no selection.
        /// </summary>
        private Point StartPoint = new Point(int.MinValue, int.MinValue);
        private Point EndPoint = new Point(int.MinValue, int.MinValue);
        /// <summary>
        /// Cell where the caret was last painted; (-1, -1) until the first paint that draws a
        /// caret.
        /// </summary>
        private Coordinates LastCaretPosition = new Coordinates(-1, -1);

        public ConsoleColor foregroundColor = ConsoleColor.DarkYellow;

        /// <summary>
        /// Fills the colour table once for all instances. The hex DefaultValue strings on BackColor
        /// and ForeColor below match the DarkMagenta (1, 36, 86) and DarkYellow (238, 237, 240)
        /// entries.
        /// </summary>
        static PSDConsole()
        {
            ConsoleColors = new Dictionary<ConsoleColor, Color>();
            ConsoleColors.Add(ConsoleColor.Black, Color.FromArgb(0, 0, 0));
            ConsoleColors.Add(ConsoleColor.DarkBlue, Color.FromArgb(0, 0, 128));
            ConsoleColors.Add(ConsoleColor.DarkGreen, Color.FromArgb(0, 128, 0));
            ConsoleColors.Add(ConsoleColor.DarkCyan, Color.FromArgb(0, 128, 128));
            ConsoleColors.Add(ConsoleColor.DarkRed, Color.FromArgb(128, 0, 0));
            ConsoleColors.Add(ConsoleColor.DarkMagenta, Color.FromArgb(1, 36, 86));
            ConsoleColors.Add(ConsoleColor.DarkYellow, Color.FromArgb(238, 237, 240));
            ConsoleColors.Add(ConsoleColor.Gray, Color.FromArgb(192, 192, 192));
            ConsoleColors.Add(ConsoleColor.DarkGray, Color.FromArgb(128, 128, 128));
            ConsoleColors.Add(ConsoleColor.Blue, Color.FromArgb(0, 0, 255));
            ConsoleColors.Add(ConsoleColor.Green, Color.FromArgb(0, 255, 0));
            ConsoleColors.Add(ConsoleColor.Cyan, Color.FromArgb(0, 255, 255));
            ConsoleColors.Add(ConsoleColor.Red, Color.FromArgb(255, 0, 0));
            ConsoleColors.Add(ConsoleColor.Magenta, Color.FromArgb(255, 0, 255));
            ConsoleColors.Add(ConsoleColor.Yellow, Color.FromArgb(255, 255, 0));
            ConsoleColors.Add(ConsoleColor.White, Color.FromArgb(255, 255, 255));
        }

        /// <summary>
        /// Sets the initial colours, starts the caret timer and enables user-painted,
        /// double-buffered drawing. The call to InitOutLineOutputCommand at the end means every
        /// constructed control opens its output runspace at once.
        /// </summary>
        public PSDConsole()
        {
            this.BackColor = PSDConsole.ConsoleColors[ConsoleColor.DarkMagenta];
            this.ForeColor = PSDConsole.ConsoleColors[ConsoleColor.DarkYellow];
            this.InitializeComponent();

            // SystemInformation.CaretBlinkTime gives the interval in milliseconds, so the caret
            // changes state once per system blink period.
            this.CaretTimer.Interval = SystemInformation.CaretBlinkTime;
            this.CaretTimer.Enabled = true;

            this.SetStyle(ControlStyles.UserPaint
                 | ControlStyles.StandardClick
                 | ControlStyles.Selectable
                 | ControlStyles.UserMouse
                 | ControlStyles.SupportsTransparentBackColor
                 | ControlStyles.StandardDoubleClick
                 | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.CacheText
                 | ControlStyles.EnableNotifyMessage
                 | ControlStyles.DoubleBuffer
                 | ControlStyles.OptimizedDoubleBuffer, true);

            // AutoScroll shows scroll bars whenever AutoScrollMinSize, set from buffer size times
            // CharSize, is larger than the client area.
            this.AutoScroll = true;

            this.InitOutLineOutputCommand();
        }

        /// <summary>
        /// Releases everything the control created: the timer container, the raw UI, the output
        /// writer, the out-line command and the private runspace. Each reference is set to null so
        /// a second call skips what is already gone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            if (disposing && this.rawUI != null)
            {
                this.rawUI.Dispose();
                this.rawUI = null;
            }

            if (disposing)
            {
                if (this.LiveWriter != null)
                {
                    // Stops the writer that the loop script polls through $LiveWriter.Live().
                    this.LiveWriter.Stop();
                    this.LiveWriter = null;
                }

                if (this.outLineOutputCommand != null)
                {
                    this.outLineOutputCommand.Dispose();
                    this.outLineOutputCommand = null;
                }

                if (this.WriteOutRunspace != null)
                {
                    // Starts closing the runspace before disposing it, so the running loop
                    // pipeline is asked to end.
                    this.WriteOutRunspace.CloseAsync();
                    this.WriteOutRunspace.Dispose();
                    this.WriteOutRunspace = null;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the timer inside the components container and hooks its Tick handler; the 706 by
        /// 427 size is only the starting size.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.CaretTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            this.CaretTimer.Enabled = true;
            this.CaretTimer.Tick += new EventHandler(this.CaretTimer_Tick);
            this.Size = new Size(706, 427);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Normalizes the two drag corners into a rectangle with a non-negative size, whatever the
        /// drag direction. Example: Start (50, 40) and End (10, 90) give X 10, Y 40, width 40,
        /// height 50. A cleared selection, or a click without a drag, has zero size, so IsEmpty is
        /// true.
        /// </summary>
        private RectangleF SelectionRectangle
        {
            get
            {
                Point topLeft = new Point(this.StartPoint.X, this.StartPoint.Y);
                Point bottomRight = new Point(this.EndPoint.X, this.EndPoint.Y);
                if (topLeft.X > bottomRight.X)
                {
                    int swapX = bottomRight.X;
                    bottomRight.X = topLeft.X;
                    topLeft.X = swapX;
                }
                if (topLeft.Y > bottomRight.Y)
                {
                    int swapY = bottomRight.Y;
                    bottomRight.Y = topLeft.Y;
                    topLeft.Y = swapY;
                }
                return new RectangleF(topLeft, new SizeF(bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y));
            }
        }

        /// <summary>
        /// Creates the raw UI on first access and subscribes to its buffer, read-key, cursor,
        /// read-line and Disposed events. Because the getter never returns null, the null checks on
        /// RawUI in the painting code are always true.
        /// </summary>
        [Browsable(false)]
        internal PSDPSHostRawUserInterface RawUI
        {
            get
            {
                if (this.rawUI == null)
                {
                    this.rawUI = new PSDPSHostRawUserInterface();
                    this.rawUI.BufferContentsChanged += this.PSDConsole_BufferContentsChanged;
                    this.rawUI.ReadKeyHandler += this.PSDConsole_ReadKeyHandler;
                    this.rawUI.CursorAppearanceChanged += this.PSDConsole_CursorAppearanceChanged;
                    this.rawUI.ReadLineHandler += this.PSDConsole_ReadLineHandler;
                    this.rawUI.Disposed += this.rawUI_Disposed;
                }

                return this.rawUI;
            }
        }

        /// <summary>
        /// Passes straight through to the base property; the override exists only to attach the
        /// designer attributes.
        /// </summary>
        [Browsable(false)]
        [DefaultValue(typeof (Color), "0x012456")]
        public override Color BackColor
        {
            get { return base.BackColor; }
            set { base.BackColor = value; }
        }

        /// <summary>
        /// Stores the colour in the raw UI, then paints the control background with the matching
        /// RGB from the colour table. In design mode the buffer cell colours are reset too, so the
        /// designer preview shows the new colour at once.
        /// </summary>
        [DefaultValue(typeof (ConsoleColor), "DarkMagenta")]
        public virtual ConsoleColor BackgroundColor
        {
            get { return this.RawUI.BackgroundColor; }
            set
            {
                this.RawUI.BackgroundColor = value;
                base.BackColor = ConsoleColors[this.RawUI.BackgroundColor];
                if (this.DesignMode)
                {
                    this.RawUI.ResetCellColors();
                }
            }
        }

        [Browsable(false)]
        [DefaultValue(typeof (Color), "0xEEEDF0")]
        public override Color ForeColor
        {
            get { return base.ForeColor; }
            set { base.ForeColor = value; }
        }

        /// <summary>
        /// Same pattern as BackgroundColor, applied to the text colour.
        /// </summary>
        [DefaultValue(typeof (ConsoleColor), "DarkYellow")]
        public virtual ConsoleColor ForegroundColor
        {
            get { return this.RawUI.ForegroundColor; }
            set
            {
                this.RawUI.ForegroundColor = value;
                base.ForeColor = ConsoleColors[this.RawUI.ForegroundColor];
                if (this.DesignMode)
                {
                    this.RawUI.ResetCellColors();
                }
            }
        }

        /// <summary>
        /// Attaching a debugger moves the DebugEnded and Disposed subscriptions from the old
        /// instance to the new one and hands RawUI to it as its console. It also sizes the scroll
        /// area to the buffer and scrolls back to the top.
        /// </summary>
        [Browsable(false)]
        public PSDebugger PSDDebugger
        {
            get { return this.psdDebugger; }
            set
            {
                if (this.psdDebugger != null)
                {
                    this.psdDebugger.DebugEnded -= PSDDebugger_DebugEnded;
                    this.psdDebugger.Disposed -= PSDDebugger_Disposed;
                }

                this.psdDebugger = value;
                this.RawUI.PSDebugger = this.psdDebugger;
                if (value != null)
                {
                    // Example: an 80 by 300 buffer with 10 by 20 pixel cells gives a scroll area
                    // of 800 by 6000 pixels.
                    this.AutoScrollMinSize = new Size((int) (this.RawUI.BufferSize.Width*this.CharSize.Width),
                                                      (int) (this.RawUI.BufferSize.Height*this.CharSize.Height));
                }

                this.AutoScrollOffset = new Point(0, 0);
                this.AutoScrollPosition = new Point(0, 0);
                // One click on a scroll arrow moves the view by one text row.
                this.VerticalScroll.SmallChange = (int) this.CharSize.Height;

                if (this.psdDebugger != null)
                {
                    this.psdDebugger.DebugEnded += PSDDebugger_DebugEnded;
                    this.psdDebugger.Disposed += PSDDebugger_Disposed;
                    this.psdDebugger.ConsoleRawUserInterface = this.RawUI;
                }

                this.Invalidate();
            }
        }

        /// <summary>
        /// Only reacts when the disposed debugger is the one still attached; setting PSDDebugger to
        /// null also clears the raw UI's reference to it.
        /// </summary>
        private void PSDDebugger_Disposed(object sender, EventArgs e)
        {
            if (this.PSDDebugger == sender)
            {
                this.PSDDebugger.DebugEnded -= PSDDebugger_DebugEnded;
                this.PSDDebugger.Disposed -= PSDDebugger_Disposed;
                this.PSDDebugger = null;
            }
        }

        /// <summary>
        /// Unsubscribes everything the RawUI getter subscribed and drops the reference, so the next
        /// RawUI access builds a fresh raw UI.
        /// </summary>
        private void rawUI_Disposed(object sender, EventArgs e)
        {
            if (this.RawUI == sender)
            {
                this.RawUI.BufferContentsChanged -= this.PSDConsole_BufferContentsChanged;
                this.RawUI.ReadKeyHandler -= this.PSDConsole_ReadKeyHandler;
                this.RawUI.CursorAppearanceChanged -= this.PSDConsole_CursorAppearanceChanged;
                this.RawUI.ReadLineHandler -= this.PSDConsole_ReadLineHandler;
                this.RawUI.Disposed -= this.rawUI_Disposed;

                this.rawUI = null;
            }
        }

        /// <summary>
        /// When a debug session ends, every queued read-key and read-line request is removed and
        /// handed back through Resume, so no request stays queued after the session.
        /// </summary>
        private void PSDDebugger_DebugEnded(object sender, DebuggerStateChangedEventArgs e)
        {
            while (this.readKeys.Count > 0)
            {
                this.readKeys.Dequeue().Resume();
            }

            while (this.readLines.Count > 0)
            {
                this.readLines.Dequeue().Resume();
            }
        }

        /// <summary>
        /// Runs once per control: the guard makes later calls from WriteData do nothing. It opens a
        /// runspace whose host writes into RawUI, starts a script that loops while the writer is
        /// live, waits for data and emits it, and prepares an out-line command that formats objects
        /// through that same host. The order matters because the out-line command needs the opened
        /// runspace and its host UI.
        /// </summary>
        private void InitOutLineOutputCommand()
        {
            Pipeline pl = null;

            if (this.outLineOutputCommand == null && this.WriteOutRunspace == null)
            {
                // The host is built without its own raw UI; pointing its UI's Console at this
                // control's RawUI makes everything written through this host land in this
                // control's buffer.
                PSDPSHost psHost = new PSDPSHost((ConsolePSDPSHostRawUserInterface) null);
                ((PSDPSHostUserInterface) psHost.UI).Console = this.RawUI;
                this.WriteOutRunspace = RunspaceFactory.CreateRunspace(psHost);
                this.WriteOutRunspace.Open();
                this.LiveWriter = new QueueConsoleWrite(psHost.UI.RawUI);
                // for private usage only
                this.WriteOutRunspace.SessionStateProxy.SetVariable("LiveWriter", this.LiveWriter);

                // Each pass blocks in WaitData, then emits whatever GetData returns, skipping
                // nulls; emitted objects reach Output_DataReady.
                pl = this.WriteOutRunspace.CreatePipeline("while($LiveWriter.Live() -eq $true){ $LiveWriter.WaitData(); $Data = $LiveWriter.GetData(); if($Data -ne $null){$Data;}}");
                pl.Output.DataReady += Output_DataReady;
                pl.Error.DataReady += Error_DataReady;

                // Merging the error stream into output makes error records arrive through the
                // Output reader, where ProcessOutPut filters them.
                foreach (Command c in pl.Commands)
                {
                    c.MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);
                }

                // Closing the input means the pipeline never waits for piped input.
                pl.Input.Close();
                pl.InvokeAsync();

                // Polls every 10 ms until the loop pipeline reports Running, so the script is
                // already looping before the banner is queued below.
                while (pl.PipelineStateInfo.State != PipelineState.Running)
                {
                    Thread.Sleep(10);
                }

                this.outLineOutputCommand = new OutLineOutputCommand();

                object rc = null;
                try
                {
                    // The runspace's execution context is read by reflection. If that fails, the
                    // exception is ignored and the out-line command is left without a context.
                    rc = ReflectionHelper.GetFieldValue(this.WriteOutRunspace, "GetExecutionContext", true);
                }
                catch
                {
                }
                if (rc != null)
                {
                    ReflectionHelper.SetFieldValue(this.outLineOutputCommand, "Context", rc, true);
                }
                // Both types are non-public and are looked up by name in the assembly that defines
                // FrontEndCommandBase.
                Type consoleLineOutputType = ReflectionHelper.GetHiddenType(typeof (FrontEndCommandBase).Assembly,
                                                                            "ConsoleLineOutput");
                Type errorContextType = ReflectionHelper.GetHiddenType(typeof (FrontEndCommandBase).Assembly,
                                                              "TerminatingErrorContext");

                ConstructorInfo[] constructors = errorContextType.GetConstructors(BindingFlags.Instance | BindingFlags.Public |
                                                                         BindingFlags.NonPublic);

                // An instance of the first cmdlet in the runspace configuration serves as the
                // cmdlet the error context refers to. The first constructor found is invoked, so
                // the argument list must match that constructor's parameters.
                PSCmdlet cmdlet = Activator.CreateInstance(this.WriteOutRunspace.RunspaceConfiguration.Cmdlets[0].ImplementingType, true) as PSCmdlet;
                ConstructorInfo constructor = constructors[0];
                object errorContext = constructor.Invoke(new object[] {null, cmdlet});

                constructors = consoleLineOutputType.GetConstructors(BindingFlags.Instance | BindingFlags.Public |
                                                                     BindingFlags.NonPublic);
                // The console line output is built over psHost.UI, so lines formatted by the
                // out-line command are written into this control's buffer.
                object consoleLineOutput = constructors[0].Invoke(new object[] {psHost.UI, false, errorContext});

                this.outLineOutputCommand.LineOutput = consoleLineOutput;

                // Queues a banner with the assembly version as the first output, so it is shown
                // through the same path as all other output.
                this.LiveWriter.AddData(string.Format("welleLio PowerShell Debugger Console {0}{1}Copyright (C) 2008 welleLio, Inc.{1}{1}", Assembly.GetExecutingAssembly().GetName().Version.ToString(), Environment.NewLine));
            }
        }
        
        /// <summary>
        /// Drains whatever the error reader has without blocking and writes each object.
        /// </summary>
        private void Error_DataReady(object sender, EventArgs e)
        {
            Collection<object> objects = ((PipelineReader<object>)sender).NonBlockingRead();
            foreach (object o in objects)
            {
                WriteData(o);
            }
        }

        /// <summary>
        /// Writes each non-null result, except ErrorRecords whose exception is a HiddenException;
        /// those are dropped and never shown.
        /// </summary>
        private void ProcessOutPut(Collection<PSObject> objects)
        {
            if (objects.Count > 0)
            {
                foreach (PSObject result in objects)
                {
                    if (result != null)
                    {
                        if (result.BaseObject is ErrorRecord)
                        {
                            ErrorRecord er = result.BaseObject as ErrorRecord;
                            if (!(er.Exception is HiddenException))
                            {
                                WriteData(result);
                            }
                        }
                        else
                        {
                            WriteData(result);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the pipeline's thread, not the UI thread. The writes land in RawUI, whose
        /// BufferContentsChanged handler marshals the repaint to the UI thread.
        /// </summary>
        private void Output_DataReady(object sender, EventArgs e)
        {
            Collection<PSObject> objects = ((PipelineReader<PSObject>)sender).NonBlockingRead();

            ProcessOutPut(objects);
        }

        /// <summary>
        /// Formats one object into the console buffer with the reflected out-line command. Colour
        /// wrappers and error records change the raw UI colours only for the duration of this
        /// write.
        /// </summary>
        private void WriteData(object de)
        {
            try
            {
                // Does nothing after the first call; it only rebuilds the command if it has not
                // been built yet.
                this.InitOutLineOutputCommand();

                if (this.outLineOutputCommand != null)
                {
                    ConsoleColor oldFC = this.RawUI.ForegroundColor;
                    ConsoleColor oldBC = this.RawUI.BackgroundColor;
                    bool templateChanged = false;
                    // Unwraps nested ColorData, also when wrapped in a PSObject, and applies each
                    // layer's colours in turn, so the innermost layer wins. Example: ColorData(Red
                    // on Black, ColorData(Green on Blue, "x")) ends with Green on Blue and de =
                    // "x".
                    for (ColorData cd; (cd = (de is PSObject ? (de as PSObject).BaseObject : de) as ColorData) != null; de = cd.Data)
                    {
                        this.RawUI.ForegroundColor = cd.ForeColor;
                        this.RawUI.BackgroundColor = cd.BackColor;
                        templateChanged = true;
                    }
                    // Error records are always written red on black, overriding any ColorData
                    // colours.
                    if (de is ErrorRecord || (de is PSObject && (de as PSObject).BaseObject is ErrorRecord))
                    {
                        this.RawUI.ForegroundColor = ConsoleColor.Red;
                        this.RawUI.BackgroundColor = ConsoleColor.Black;
                        templateChanged = true;
                    }

                    try
                    {
                        this.outLineOutputCommand.InputObject = new PSObject(de);
                        // Begin, Process and End run for every single object, so each object is
                        // formatted as its own complete out-line run.
                        ReflectionHelper.InvokeHiddenMethod(this.outLineOutputCommand, "BeginProcessing", null);
                        ReflectionHelper.InvokeHiddenMethod(this.outLineOutputCommand, "ProcessRecord", null);
                        ReflectionHelper.InvokeHiddenMethod(this.outLineOutputCommand, "EndProcessing", null);
                    }
                    finally
                    {
                        // The colours are restored in finally, so a formatting failure still does
                        // not leave later output in the error or ColorData colours.
                        if (templateChanged)
                        {
                            this.RawUI.ForegroundColor = oldFC;
                            this.RawUI.BackgroundColor = oldBC;
                        }
                    }
                }
            }
            catch (TargetInvocationException)
            {
            }
        }

        /// <summary>
        /// Converts a pixel rectangle to buffer cells. Left and top are truncated, right and bottom
        /// are rounded, then widened by one cell if that still covers less than the pixel size.
        /// Example with 10 by 20 cells: X 15, Y 30, width 25, height 10 gives Left 1, Top 1, Right
        /// 4, Bottom 2. An empty rectangle at negative X and Y maps to (-1, -1, -1, -1).
        /// </summary>
        private Rectangle DrawRectToPSRect(RectangleF rect)
        {
            if (rect.IsEmpty && rect.X < 0 && rect.Y < 0)
            {
                return new Rectangle(-1, -1, -1, -1);
            }

            Rectangle return1 = new Rectangle();
            return1.Left = (int) (rect.X/this.CharSize.Width);
            return1.Top = (int) (rect.Y/this.CharSize.Height);
            return1.Right = (int) Math.Round((double) (rect.Right/this.CharSize.Width));
            return1.Bottom = (int) Math.Round((double) (rect.Bottom/this.CharSize.Height));

            if ((return1.Right - return1.Left)*this.CharSize.Width < Math.Abs(rect.Width))
            {
                return1.Right++;
            }
            if ((return1.Bottom - return1.Top)*this.CharSize.Height < Math.Abs(rect.Height))
            {
                return1.Bottom++;
            }

            // Negative origins are clamped to cell 0 so the buffer is never asked for negative
            // columns or rows.
            if (return1.Left < 0)
            {
                return1.Left = 0;
                return1.Right = return1.Right;
            }

            if (return1.Top < 0)
            {
                return1.Top = 0;
                return1.Bottom = return1.Bottom;
            }

            return return1;
        }

        /// <summary>
        /// The inverse of DrawRectToPSRect, without rounding. Example with 10 by 20 cells: cells
        /// Left 2, Top 1, Right 5, Bottom 3 give X 20, Y 20, width 30, height 40.
        /// </summary>
        private RectangleF PSRectToDrawRect(Rectangle rect)
        {
            return new RectangleF(rect.Left*this.CharSize.Width, rect.Top*this.CharSize.Height,
                                  (rect.Right - rect.Left)*this.CharSize.Width, (rect.Bottom - rect.Top)*this.CharSize.Height);
        }

        /// <summary>
        /// Redraws the part of the buffer inside the clip rectangle: it snaps the clip to whole
        /// cells, reads those cells from RawUI, draws them into an off-screen bitmap with runs of
        /// like cells merged, overlays the caret, and copies the bitmap to the screen in one call.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            StringFormat format = new StringFormat(StringFormat.GenericTypographic);
            // The cell size comes from the typographic size of "Wq"; that string covers both the
            // tallest and the lowest-reaching glyph parts, and three pixels are added for line
            // spacing.
            this.CharSize = e.Graphics.MeasureString("Wq", this.Font, -1, format);
            // there should be an extra interline spacing
            this.CharSize.Height = this.CharSize.Height + 3;
            this.CharSize.Width = e.Graphics.MeasureString("W", this.Font, -1, format).Width;

            if (this.RawUI != null)
            {
                // Resizes the scroll area on every paint, since CharSize may have changed with the
                // font.
                this.AutoScrollMinSize = new Size((int) (this.RawUI.BufferSize.Width*this.CharSize.Width),
                                                  (int) (this.RawUI.BufferSize.Height*this.CharSize.Height));
                RectangleF clipRect = e.ClipRectangle;
                // The clip is shifted into content coordinates, snapped out to whole cells and
                // shifted back, so partly exposed cells are painted in full.
                clipRect.Offset(-this.AutoScrollPosition.X, -this.AutoScrollPosition.Y);
                Rectangle psRect = this.DrawRectToPSRect(clipRect);
                clipRect = this.PSRectToDrawRect(psRect);
                clipRect.Offset(this.AutoScrollPosition.X, this.AutoScrollPosition.Y);

                e.Graphics.SetClip(clipRect, CombineMode.Replace);

                BufferCell[,] cells = this.RawUI.GetBufferContents(psRect);

                Rectangle selRect = this.SelectionRectangleToPSRect();

                System.Drawing.Rectangle destRect = e.ClipRectangle;
                // Drawing goes to a bitmap the size of the clip. The translate makes control
                // coordinates map onto it, and the finished bitmap is drawn in one step.
                using (Bitmap bitmap = new Bitmap(destRect.Width, destRect.Height, e.Graphics))
                {
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.TranslateTransform(-destRect.X, -destRect.Y);
                        graphics.SetClip(destRect, CombineMode.Replace);

                        for (int y = psRect.Top; y < psRect.Bottom; y += 1)
                        {
                            // realX and realY index the cells array, which starts at psRect's
                            // top-left cell rather than at buffer cell 0.
                            int realY = y - psRect.Top;
                            RectangleF destRectF = new RectangleF(clipRect.X, clipRect.Y + realY*this.CharSize.Height,
                                                                  this.CharSize.Width, this.CharSize.Height);
                            for (int x = psRect.Left; x < psRect.Right; x += 1)
                            {
                                int realX = x - psRect.Left;
                                bool cellSelected = false;
                                if (selRect.Left <= x && selRect.Right >= x && selRect.Top <= y && selRect.Bottom >= y)
                                {
                                    cellSelected = true;
                                }
                                ConsoleColor bc = cells[realY, realX].BackgroundColor;
                                ConsoleColor fc = cells[realY, realX].ForegroundColor;
                                string s = cells[realY, realX].Character.ToString();
                                // Extends the current cell into a run while the next cells have
                                // the same colours and the same selection state. Each run is then
                                // filled and drawn with one DrawString, and x is advanced past the
                                // merged cells.
                                for (int i = x + 1; i < psRect.Right; ++i)
                                {
                                    if (
                                        bc != cells[realY, i - psRect.Left].BackgroundColor
                                        || fc != cells[realY, i - psRect.Left].ForegroundColor
                                        )
                                    {
                                        break;
                                    }
                                    if (
                                        cellSelected !=
                                        (selRect.Left <= i && selRect.Right >= i && selRect.Top <= y && !(selRect.Bottom < y))
                                        )
                                    {
                                        break;
                                    }
                                    x++;
                                    s += cells[realY, i - psRect.Left].Character;
                                    destRectF.Width += this.CharSize.Width;
                                }
                                Color bc1 = PSDConsole.ConsoleColors[bc];
                                Color fc1 = PSDConsole.ConsoleColors[fc];
                                if (cellSelected)
                                {
                                    // Selected cells are shown with each colour channel inverted.
                                    // Example: background (1, 36, 86) becomes (254, 219, 169).
                                    bc1 = Color.FromArgb((byte) ~bc1.R, (byte) ~bc1.G, (byte) ~bc1.B);
                                    fc1 = Color.FromArgb((byte) ~fc1.R, (byte) ~fc1.G, (byte) ~fc1.B);
                                }

                                using (SolidBrush bb = new SolidBrush(bc1))
                                {
                                    graphics.FillRectangle(bb, destRectF);
                                }
                                using (SolidBrush foreBrush = new SolidBrush(fc1))
                                {
                                    graphics.DrawString(s, this.Font, foreBrush, destRectF, format);
                                }
                                // The next run starts where this one ended, one cell wide again.
                                destRectF.X = destRectF.Right;
                                destRectF.Width = this.CharSize.Width;
                            }
                        }

                        // The caret cell is drawn while the caret is shown, and once more on the
                        // tick after it is hidden, so the bar is painted over with the cell's
                        // contents.
                        if (this.ShowCaret || this.ClearCaretPlease)
                        {
                            Coordinates cor = this.RawUI.CursorPosition;
                            // Only when the cursor has moved in both column and row is the old
                            // caret cell repainted from the buffer here.
                            if (
                                cor.X != this.LastCaretPosition.X
                                )
                            {
                                if (
                                    this.RawUI.CursorPosition.Y != this.LastCaretPosition.Y)
                                {
                                    Rectangle lastCaretRect =
                                        new Rectangle(this.LastCaretPosition.X, this.LastCaretPosition.Y,
                                                         this.LastCaretPosition.X + 1, this.LastCaretPosition.Y + 1);
                                    BufferCell[,] newCells = this.RawUI.GetBufferContents(lastCaretRect);
                                    if (newCells.Length > 0)
                                    {
                                        RectangleF curRect = this.PSRectToDrawRect(lastCaretRect);
                                        curRect.Offset(this.AutoScrollPosition.X, this.AutoScrollPosition.Y);

                                        using (SolidBrush backBrush = new SolidBrush(PSDConsole.ConsoleColors[newCells[0, 0].BackgroundColor]))
                                        {
                                            graphics.FillRectangle(backBrush, curRect);
                                        }

                                        using (SolidBrush bb = new SolidBrush(PSDConsole.ConsoleColors[newCells[0, 0].ForegroundColor]))
                                        {
                                            graphics.DrawString(newCells[0, 0].Character.ToString(), this.Font, bb, curRect, format);
                                        }
                                    }
                                }
                            }
                            // The current cursor cell becomes the new caret position, which the
                            // timer uses to invalidate this cell on its next tick.
                            this.LastCaretPosition = this.RawUI.CursorPosition;

                            Rectangle fromRect = new Rectangle(this.LastCaretPosition.X, this.LastCaretPosition.Y,
                                                         this.LastCaretPosition.X + 1, this.LastCaretPosition.Y + 1);

                            BufferCell[,] caretCell = this.RawUI.GetBufferContents(fromRect);

                            // The cell is first repainted with its own colours, which erases any
                            // caret bar; the bar is drawn on top only if ShowCaret is set.
                            if (caretCell.Length > 0)
                            {
                                RectangleF caretRect = this.PSRectToDrawRect(fromRect);
                                caretRect.Offset(this.AutoScrollPosition.X, this.AutoScrollPosition.Y);

                                using (
                                    SolidBrush brush = new SolidBrush(PSDConsole.ConsoleColors[caretCell[0, 0].BackgroundColor])
                                    )
                                {
                                    graphics.FillRectangle(brush, caretRect);
                                }

                                using (
                                    SolidBrush brush = new SolidBrush(PSDConsole.ConsoleColors[caretCell[0, 0].ForegroundColor])
                                    )
                                {
                                    graphics.DrawString(caretCell[0, 0].Character.ToString(), this.Font, brush, caretRect, format);
                                }

                                // The caret rectangle is rebuilt on whole pixels: its origin is
                                // truncated and its width and height run to the cell's far edge,
                                // so the bar lines up with the cell grid.
                                caretRect.Offset(-this.AutoScrollPosition.X, -this.AutoScrollPosition.Y);
                                caretRect.X = (float) Math.Truncate(caretRect.X);
                                caretRect.Y = (float) Math.Truncate(caretRect.Y);
                                caretRect.Width = (int) Math.Round(((fromRect.Left + 1)*this.CharSize.Width - caretRect.X));

                                caretRect.Height = (int) Math.Round(((fromRect.Top + 1)*this.CharSize.Height - caretRect.Y));
                                caretRect.Offset(this.AutoScrollPosition.X, this.AutoScrollPosition.Y);

                                // The bar sits at the bottom of the cell, and its height is a
                                // percentage of the row height: 50 in override mode, otherwise the
                                // raw UI's CursorSize. Example: CursorSize 25 with a 20 pixel row
                                // gives a 5 pixel bar.
                                if (this.ShowCaret)
                                {
                                    RectangleF rectRect = caretRect;
                                                                      
                                    float height;
                                    if (this.OverrideMode)
                                    {
                                        height = (50*this.CharSize.Height)/100;
                                    }
                                    else
                                    {
                                        height = (this.RawUI.CursorSize*this.CharSize.Height)/100;
                                    }

                                    float caretTop = rectRect.Bottom - height;
                                    rectRect.Y = caretTop;
                                    rectRect.Height = height;

                                    using (
                                        SolidBrush brush = new SolidBrush(PSDConsole.ConsoleColors[caretCell[0, 0].ForegroundColor])
                                        )
                                    {
                                        graphics.FillRectangle(brush, rectRect);
                                    }
                                }
                            }
                        }

                        graphics.Flush();
                    }

                    e.Graphics.DrawImage(bitmap, e.ClipRectangle);
                }
            }
            else
            {
                base.OnPaint(e);
            }
            format.Dispose();
        }

        /// <summary>
        /// Repaints the whole control after any scroll, because the cells shown change as a whole.
        /// </summary>
        protected override void OnScroll(ScrollEventArgs se)
        {
            base.OnScroll(se);
            this.Invalidate();
        }

        /// <summary>
        /// AutoScrollPosition reads back as negative offsets but is set with positive ones, hence
        /// the negations. Example: a delta of 120 with 20 pixel rows at offset 400 gives 400 -
        /// (120/60)*20 = 360, two rows up. The integer division means deltas below 60 do not scroll
        /// at all.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.AutoScrollPosition = new Point(-base.AutoScrollPosition.X,
                                                -(base.AutoScrollPosition.Y +
                                                  (int) ((e.Delta/60)*this.CharSize.Height)));
            this.Invalidate();
        }

        /// <summary>
        /// A left click starts a new selection at the click point. A right click clears an existing
        /// selection, or, when nothing is selected and a read line is pending, pastes the clipboard
        /// text into that line.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if ((e.Button & MouseButtons.Left) == MouseButtons.Left)
            {
                this.StartPoint.X = e.X - this.AutoScrollPosition.X;
                this.StartPoint.Y = e.Y - this.AutoScrollPosition.Y;
                this.EndPoint.X = this.StartPoint.X;
                this.EndPoint.Y = this.StartPoint.Y;
                this.Invalidate();
            }
            else if ((e.Button & MouseButtons.Right) == MouseButtons.Right)
            {
                if (!this.SelectionRectangle.IsEmpty)
                {
                    this.ClearSelectionRect();
                    this.Invalidate();
                }
                else if (this.readLines.Count != 0)
                {
                    string s = Clipboard.GetText();
                    ReadLineArgs readLineArgs = this.readLines.Peek();
                    this.PlaceInputText(readLineArgs, s);
                }
            }
            base.OnMouseDown(e);
        }

        /// <summary>
        /// Releasing the left button fixes the selection's second corner; the selection stays until
        /// cleared.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            if ((e.Button & MouseButtons.Left) == MouseButtons.Left)
            {
                this.EndPoint.X = e.X - this.AutoScrollPosition.X;
                this.EndPoint.Y = e.Y - this.AutoScrollPosition.Y;
                this.Invalidate();
            }
            base.OnMouseUp(e);
        }

        /// <summary>
        /// While the left button is held, the selection follows the mouse and is repainted on every
        /// move.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if ((e.Button & MouseButtons.Left) == MouseButtons.Left)
            {
                this.EndPoint.X = e.X - this.AutoScrollPosition.X;
                this.EndPoint.Y = e.Y - this.AutoScrollPosition.Y;
                this.Invalidate();
            }
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Marshals to the UI thread first. It then scrolls so the cursor row plus two more rows
        /// end at the bottom of the client area. Example: cursor row 40, 20 pixel rows, 400 pixel
        /// client area gives 42*20 - 400 = 440. If the scroll moved, the whole control is
        /// repainted; otherwise only the changed cells are invalidated.
        /// </summary>
        private void PSDConsole_BufferContentsChanged(object sender, BufferContentsChangedArgs e)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new BufferContentsChangedEventHandler(PSDConsole_BufferContentsChanged),
                                 new object[] {sender, e});
                return;
            }

            if (sender is PSHostRawUserInterface)
            {
                Point scrollPoint = this.AutoScrollPosition;
                float y = ((sender as PSHostRawUserInterface).CursorPosition.Y + 2) * this.CharSize.Height;

                this.AutoScrollPosition = new Point(-this.AutoScrollPosition.X, (int) (y - this.ClientSize.Height));

                Point p = this.AutoScrollPosition;
                if (p.X != scrollPoint.X || p.Y != scrollPoint.Y)
                {
                    this.Invalidate();
                    return;
                }

                System.Drawing.Rectangle invalidateRect = new System.Drawing.Rectangle();

                invalidateRect.X = (int) Math.Round(e.ChangedRect.Left*this.CharSize.Width);
                invalidateRect.Y = (int) Math.Round(e.ChangedRect.Top*this.CharSize.Height);
                invalidateRect.Width = (int) Math.Round(e.ChangedRect.Right*this.CharSize.Width) - invalidateRect.X;
                invalidateRect.Height = (int) Math.Round(e.ChangedRect.Bottom*this.CharSize.Height) - invalidateRect.Y;
                // The changed cells are converted to pixels and then shifted by the current scroll
                // offset to get control coordinates.
                invalidateRect.Offset(this.AutoScrollPosition.X, this.AutoScrollPosition.Y);

                this.Invalidate(invalidateRect);
            }
        }

        /// <summary>
        /// int.MinValue corners make SelectionRectangle empty, and the cells they map to are
        /// negative, so no buffer cell is shown as selected.
        /// </summary>
        private void ClearSelectionRect()
        {
            this.StartPoint.X = int.MinValue;
            this.StartPoint.Y = int.MinValue;
            this.EndPoint.X = int.MinValue;
            this.EndPoint.Y = int.MinValue;
        }

        /// <summary>
        /// True both for a cleared selection and for a click without a drag; Return uses this to
        /// choose between ending the read line and copying.
        /// </summary>
        private bool IsEmptySelection()
        {
            return this.StartPoint == this.EndPoint;
        }

        /// <summary>
        /// Converts the selection to cells by truncating all four edges. It is used both for
        /// highlighting in OnPaint and for the Return copy.
        /// </summary>
        private Rectangle SelectionRectangleToPSRect()
        {
            RectangleF sr = this.SelectionRectangle;
            Coordinates topLeft = new Coordinates((int) (sr.Left/this.CharSize.Width), (int) (sr.Top/this.CharSize.Height));
            Coordinates bottomRight = new Coordinates((int) (sr.Right/this.CharSize.Width), (int) (sr.Bottom/this.CharSize.Height));
            return new Rectangle(topLeft, bottomRight);
        }

        /// <summary>
        /// Serves the head read-key request only if it asks for key-down events. The key code and
        /// the Ctrl and Alt states are recorded, with both left and right flags set because
        /// WinForms does not tell the sides apart. The request is kept in keyDownRead so OnKeyPress
        /// can add the character, or OnKeyUp can complete it without one.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            this.keyChar = '\0';
            if (this.readKeys.Count > 0 && (this.readKeys.Peek().Options & ReadKeyOptions.IncludeKeyDown) == ReadKeyOptions.IncludeKeyDown)
            {
                ReadKeyArgs args = this.readKeys.Dequeue();

                ControlKeyStates state = new ControlKeyStates();
                if (e.Control)
                {
                    state = ControlKeyStates.RightCtrlPressed |
                            ControlKeyStates.LeftCtrlPressed;
                }
                if (e.Alt)
                {
                    state |= ControlKeyStates.RightAltPressed |
                             ControlKeyStates.LeftAltPressed;
                }

                args.KeyInfo = new KeyInfo(e.KeyValue, '\0', state, true);

                this.keyDownRead = args;
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Puts text into the head read line at the cursor. Positions are linear cell indexes,
        /// column plus row times buffer width. Example: width 80, line start (2, 5), so start =
        /// 402; with "abc" typed, end = 405. With the cursor at 403, insert mode turns "X" into
        /// "aXbc", writes "Xbc" and moves the cursor to 404. With the cursor at or past the end,
        /// the text is appended.
        /// </summary>
        private void PlaceInputText(ReadLineArgs readLineArgs, string text)
        {
            int readedLineStartPosition = readLineArgs.StartPoint.X + readLineArgs.StartPoint.Y * this.RawUI.BufferSize.Width;
            int readedLineEndPosition = readLineArgs.StartPoint.X + readLineArgs.ReadedLine.Length + readLineArgs.StartPoint.Y * this.RawUI.BufferSize.Width;
            int carPosition = this.RawUI.CursorPosition.X + this.RawUI.CursorPosition.Y * this.RawUI.BufferSize.Width;

            if (this.OverrideMode && carPosition < readedLineEndPosition)
            {
                int index = carPosition - readedLineStartPosition;

                string newReadedLine = readLineArgs.ReadedLine.Substring(0, index);
                // In overwrite mode the text replaces as many characters as it is long. If it runs
                // past the end, nothing is kept after it. Example: "abc" at index 2 with "XY"
                // becomes "abXY".
                string editedLine = index + text.Length > readLineArgs.ReadedLine.Length
                                    ? string.Empty
                                    : readLineArgs.ReadedLine.Substring(index + text.Length);

                readLineArgs.ReadedLine = newReadedLine + text + editedLine;
                this.PSDDebugger.PSDPSHost.UI.Write(text);
                return;
            }

            if (!this.OverrideMode && carPosition < readedLineEndPosition)
            {
                int stPos = carPosition - readedLineStartPosition;

                string newReadedLine = readLineArgs.ReadedLine.Substring(0, stPos);
                string editedLine = readLineArgs.ReadedLine.Substring(stPos);

                readLineArgs.ReadedLine = newReadedLine + text + editedLine;

                // The text and the shifted tail are written out so the screen matches the edited
                // line; the cursor is then put back just after the inserted text.
                this.PSDDebugger.PSDPSHost.UI.Write(text + editedLine);

                carPosition += text.Length;
                this.RawUI.SetCursorPosition(new Coordinates(carPosition % this.RawUI.BufferSize.Width,
                                                          carPosition / this.RawUI.BufferSize.Width));
                this.RawUI.CursorPosition = this.RawUI.CursorPosition;

                return;
            }

            readLineArgs.ReadedLine += text;
            this.PSDDebugger.PSDPSHost.UI.Write(text);
        }

        /// <summary>
        /// Completes a pending key-down read with the typed character. Otherwise it feeds printable
        /// characters to the head read line.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            this.keyChar = e.KeyChar;
            if (this.keyDownRead != null)
            {
                KeyInfo keyInfo = this.keyDownRead.KeyInfo;
                this.keyDownRead.KeyInfo = new KeyInfo(keyInfo.VirtualKeyCode, e.KeyChar, keyInfo.ControlKeyState, true);
                this.keyDownRead.Resume();
                this.keyDownRead = null;
                e.Handled = true;
            }
            else if (this.readLines.Count > 0)
            {
                ReadLineArgs readLineArgs = this.readLines.Peek();

                // Carriage return is left for OnPreviewKeyDown, which ends the read. Backspace is
                // marked handled without inserting anything, since OnPreviewKeyDown already
                // performs the delete.
                if (e.KeyChar != '\r')
                {
                    if (e.KeyChar != '\b')
                    {
                        this.PlaceInputText(readLineArgs, e.KeyChar.ToString());
                    }
                    e.Handled = true;
                }
            }
            base.OnKeyPress(e);
        }

        /// <summary>
        /// A key that produced no KeyPress still completes its key-down read here, without a
        /// character. Then the head request is served if it asks for key-up events, with the
        /// character stored by the last KeyPress.
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (this.keyDownRead != null)
            {
                this.keyDownRead.Resume();
                this.keyDownRead = null;
            }
            if (this.readKeys.Count > 0 && (this.readKeys.Peek().Options & ReadKeyOptions.IncludeKeyUp) == ReadKeyOptions.IncludeKeyUp)
            {
                ReadKeyArgs args = this.readKeys.Dequeue();

                ControlKeyStates state = new ControlKeyStates();
                if (e.Control)
                {
                    state = ControlKeyStates.RightCtrlPressed |
                            ControlKeyStates.LeftCtrlPressed;
                }
                if (e.Alt)
                {
                    state |= ControlKeyStates.RightAltPressed |
                             ControlKeyStates.LeftAltPressed;
                }

                args.KeyInfo = new KeyInfo(e.KeyValue, this.keyChar, state, false);

                args.Resume();
                e.Handled = true;
            }
            base.OnKeyUp(e);
        }

        /// <summary>
        /// Handles editing and navigation keys for the head read line before the normal key events
        /// run. Afterwards, if something is selected, Return or Enter copies the selected cells to
        /// the clipboard instead of ending the read.
        /// </summary>
        protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
        {
            if (this.readLines.Count > 0)
            {
                ReadLineArgs readLineArgs = this.readLines.Peek();

                switch (e.KeyCode)
                {
                    // Moves the cursor one cell back unless that would pass the line start, then
                    // removes the character there. The rest of the line is rewritten with a
                    // trailing space to blank the cell it vacated, and the cursor is restored.
                    // Example: "abcd" starting at 402 with the cursor at 405 becomes "abd", writes
                    // "d " from 404, and leaves the cursor at 404.
                    case Keys.Back:
                        {
                            Coordinates cursor = new Coordinates(this.RawUI.CursorPosition.X,
                                                                  this.RawUI.CursorPosition.Y);
                            int previousPosition = cursor.X - 1 + cursor.Y*this.RawUI.BufferSize.Width;
                            int start = readLineArgs.StartPoint.X +
                                         readLineArgs.StartPoint.Y*this.RawUI.BufferSize.Width;
                            if (previousPosition < start)
                            {
                                break;
                            }

                            this.RawUI.SetCursorPosition(new Coordinates(previousPosition%this.RawUI.BufferSize.Width,
                                                                      previousPosition/this.RawUI.BufferSize.Width));
                            cursor = new Coordinates(this.RawUI.CursorPosition.X, this.RawUI.CursorPosition.Y);

                            int position = this.RawUI.CursorPosition.X +
                                        this.RawUI.CursorPosition.Y*this.RawUI.BufferSize.Width;
                            int lineStart = readLineArgs.StartPoint.X + readLineArgs.StartPoint.Y*this.RawUI.BufferSize.Width;
                            int index = position - lineStart;
                            if (index >= readLineArgs.ReadedLine.Length || index < 0)
                            {
                                break;
                            }
                            readLineArgs.ReadedLine = readLineArgs.ReadedLine.Remove(index, 1);
                            string remainStr = readLineArgs.ReadedLine.Substring(index) + " ";
                            this.PSDDebugger.PSDPSHost.UI.Write(remainStr);
                            this.RawUI.CursorPosition = cursor;
                            break;
                        }
                    // Ctrl+Left jumps to the start of the read line; plain Left moves one cell but
                    // never before the start.
                    case Keys.Left:
                        {
                            int start = readLineArgs.StartPoint.X +
                                        readLineArgs.StartPoint.Y*this.RawUI.BufferSize.Width;
                            if (e.Control)
                            {
                                this.RawUI.SetCursorPosition(new Coordinates(start%this.RawUI.BufferSize.Width,
                                                                          start/this.RawUI.BufferSize.Width));
                                this.RawUI.CursorPosition = this.RawUI.CursorPosition;
                                break;
                            }
                            int stPos = this.RawUI.CursorPosition.X - 1 +
                                        this.RawUI.CursorPosition.Y*this.RawUI.BufferSize.Width;
                            if (stPos < start)
                            {
                                break;
                            }
                            this.RawUI.SetCursorPosition(new Coordinates(stPos%this.RawUI.BufferSize.Width,
                                                                      stPos/this.RawUI.BufferSize.Width));
                            this.RawUI.CursorPosition = this.RawUI.CursorPosition;
                            break;
                        }
                    case Keys.Insert:
                        {
                            this.OverrideMode = !this.OverrideMode;
                            break;
                        }
                    // The end bound is one cell past the last typed character, so the cursor can
                    // rest there to append. Ctrl+Right jumps straight to it.
                    case Keys.Right:
                        {
                            int end = readLineArgs.StartPoint.X +
                                      readLineArgs.ReadedLine.Length +
                                      readLineArgs.StartPoint.Y*this.RawUI.BufferSize.Width;
                            if (e.Control)
                            {
                                this.RawUI.SetCursorPosition(new Coordinates(end%this.RawUI.BufferSize.Width,
                                                                          end/this.RawUI.BufferSize.Width));
                                this.RawUI.CursorPosition = this.RawUI.CursorPosition;
                                break;
                            }
                            int stPos = this.RawUI.CursorPosition.X + 1 +
                                        this.RawUI.CursorPosition.Y*this.RawUI.BufferSize.Width;
                            if (stPos > end)
                            {
                                break;
                            }
                            this.RawUI.SetCursorPosition(new Coordinates(stPos%this.RawUI.BufferSize.Width,
                                                                      stPos/this.RawUI.BufferSize.Width));
                            this.RawUI.CursorPosition = this.RawUI.CursorPosition;
                            break;
                        }
                    // Ends the read line only when nothing is selected. With a selection, Return
                    // copies it further down and the read stays pending.
                    case Keys.Return:
                        {
                            if (this.readLines.Count > 0 &&
                                this.IsEmptySelection())
                            {
                                this.readLines.Dequeue().Resume();
                            }
                            break;
                        }
                    case Keys.Home:
                        {
                            int start = readLineArgs.StartPoint.X +
                                         readLineArgs.StartPoint.Y*this.RawUI.BufferSize.Width;
                            this.RawUI.SetCursorPosition(new Coordinates(start%this.RawUI.BufferSize.Width,
                                                                      start/this.RawUI.BufferSize.Width));
                            this.RawUI.CursorPosition = this.RawUI.CursorPosition;
                            break;
                        }
                    case Keys.End:
                        {
                            int end = readLineArgs.StartPoint.X + readLineArgs.ReadedLine.Length +
                                      readLineArgs.StartPoint.Y*this.RawUI.BufferSize.Width;
                            this.RawUI.SetCursorPosition(new Coordinates(end%this.RawUI.BufferSize.Width,
                                                                      end/this.RawUI.BufferSize.Width));
                            this.RawUI.CursorPosition = this.RawUI.CursorPosition;
                            break;
                        }
                    // Removes the character under the cursor without moving it, using the same
                    // rewrite-and-blank step as Backspace. Nothing happens when the cursor is at
                    // or past the end of the line.
                    case Keys.Delete:
                        {
                            Coordinates cursor =
                                new Coordinates(this.RawUI.CursorPosition.X, this.RawUI.CursorPosition.Y);
                            int position = this.RawUI.CursorPosition.X +
                                         this.RawUI.CursorPosition.Y*this.RawUI.BufferSize.Width;
                            int start = readLineArgs.StartPoint.X +
                                         readLineArgs.StartPoint.Y*this.RawUI.BufferSize.Width;

                            int index = position - start;
                            if (index >= readLineArgs.ReadedLine.Length || index < 0)
                            {
                                break;
                            }
                            readLineArgs.ReadedLine = readLineArgs.ReadedLine.Remove(index, 1);
                            string remainStr = readLineArgs.ReadedLine.Substring(index) + " ";
                            this.PSDDebugger.PSDPSHost.UI.Write(remainStr);
                            this.RawUI.CursorPosition = cursor;
                            break;
                        }
                    // Only keys not handled above reach the base handler, and only while a read
                    // line is pending.
                    default:
                        base.OnPreviewKeyDown(e);
                        break;
                }
            }

            if ((e.KeyCode == Keys.Return || e.KeyCode == Keys.Enter) && !this.IsEmptySelection())
            {
                Rectangle toCopyRect = this.SelectionRectangleToPSRect();
                StringBuilder outputText = new StringBuilder();
                StringBuilder outputLine = new StringBuilder();
                BufferCell[,] copyCells = this.RawUI.GetBufferContents(toCopyRect);
                // Each row of selected cells becomes one line, with trailing spaces trimmed and
                // rows joined by newlines. The clipboard is set only when some text remains, and
                // the selection is cleared either way.
                for (int y = 0; y <= copyCells.GetUpperBound(0); y++)
                {
                    if (y > 0)
                    {
                        outputText.Append(Environment.NewLine);
                    }
                    if (outputLine.Length != 0)
                    {
                        outputLine.Remove(0, outputLine.Length);
                    }
                    for (int x = 0; x <= copyCells.GetUpperBound(1); ++x)
                    {
                        outputLine.Append(copyCells[y, x].Character);
                    }
                    outputText.Append(outputLine.ToString().TrimEnd());
                }
                if (outputText.Length > 0)
                {
                    Clipboard.SetText(outputText.ToString());
                }

                this.ClearSelectionRect();
                this.Invalidate();
            }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
        }

        /// <summary>
        /// Fills with the raw UI's current background colour. Since RawUI is never null, the
        /// BackColor branch is not reached in practice.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (this.RawUI != null)
            {
                using (
                    SolidBrush brush = new SolidBrush(ConsoleColors[this.RawUI.BackgroundColor])
                    )
                {
                    e.Graphics.FillRectangle(brush, e.ClipRectangle);
                }
            }
            else
            {
                using (
                    SolidBrush brush = new SolidBrush(this.BackColor)
                    )
                {
                    e.Graphics.FillRectangle(brush, e.ClipRectangle);
                }
            }
        }

        /// <summary>
        /// While a debugger is attached and a read is pending, the caret blinks: ShowCaret is
        /// flipped, and both the old caret cell and the current cursor cell are invalidated so a
        /// moved caret is erased and redrawn.
        /// </summary>
        private void CaretTimer_Tick(object sender, EventArgs e)
        {
            if (this.PSDDebugger != null)
            {
                if (this.readKeys.Count > 0 || this.readLines.Count > 0)
                {
                    this.ClearCaretPlease = this.ShowCaret;
                    this.ShowCaret = !this.ShowCaret;

                    Rectangle clearRect = new Rectangle(this.LastCaretPosition.X, this.LastCaretPosition.Y,
                                                     this.LastCaretPosition.X + 1, this.LastCaretPosition.Y + 1);
                    RectangleF clearRectF = this.PSRectToDrawRect(clearRect);

                    System.Drawing.Rectangle invalidateRect = new System.Drawing.Rectangle();

                    if (this.LastCaretPosition.X == 0)
                    {
                        invalidateRect.X = 0;
                    }
                    else
                    {
                        invalidateRect.X = (int) (this.LastCaretPosition.X*this.CharSize.Width);
                    }
                    if (this.LastCaretPosition.Y == 0)
                    {
                        invalidateRect.Y = 0;
                    }
                    else
                    {
                        invalidateRect.Y = (int) (this.LastCaretPosition.Y*this.CharSize.Height);
                    }
                    // The size runs from the truncated origin to the cell's rounded far edge,
                    // matching the caret rectangle in OnPaint so the invalidated area covers the
                    // whole bar.
                    invalidateRect.Width = (int) Math.Round(((this.LastCaretPosition.X + 1)*this.CharSize.Width - invalidateRect.X));
                    invalidateRect.Height = (int) Math.Round(((this.LastCaretPosition.Y + 1)*this.CharSize.Height - invalidateRect.Y));
                    invalidateRect.Offset(this.AutoScrollPosition.X, this.AutoScrollPosition.Y);

                    this.Invalidate(invalidateRect);

                    Rectangle caretRect = new Rectangle(this.RawUI.CursorPosition.X, this.RawUI.CursorPosition.Y,
                                                 this.RawUI.CursorPosition.X + 1, this.RawUI.CursorPosition.Y + 1);
                    RectangleF caretRectF = this.PSRectToDrawRect(caretRect);

                    System.Drawing.Rectangle invalidateRect2 = new System.Drawing.Rectangle();

                    if (this.RawUI.CursorPosition.X == 0)
                    {
                        invalidateRect2.X = 0;
                    }
                    else
                    {
                        invalidateRect2.X = (int) (this.RawUI.CursorPosition.X*this.CharSize.Width);
                    }
                    if (this.RawUI.CursorPosition.Y == 0)
                    {
                        invalidateRect2.Y = 0;
                    }
                    else
                    {
                        invalidateRect2.Y = (int) (this.RawUI.CursorPosition.Y*this.CharSize.Height);
                    }
                    invalidateRect2.Width = (int) Math.Round((this.RawUI.CursorPosition.X + 1)*this.CharSize.Width - invalidateRect2.X);
                    invalidateRect2.Height = (int) Math.Round((this.RawUI.CursorPosition.Y + 1)*this.CharSize.Height - invalidateRect2.Y);
                    invalidateRect2.Offset(this.AutoScrollPosition.X, this.AutoScrollPosition.Y);

                    this.Invalidate(invalidateRect2);
                    return;
                }
            }

            // With no pending input the caret is hidden; ClearCaretPlease keeps the last shown
            // state so the next paint erases the bar.
            this.ClearCaretPlease = this.ShowCaret;
            this.ShowCaret = false;
        }

        /// <summary>
        /// Raw UI events may come from other threads, so the handler re-posts itself to the UI
        /// thread before repainting.
        /// </summary>
        private void PSDConsole_CursorAppearanceChanged(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new EventHandler(PSDConsole_CursorAppearanceChanged), new object[] {sender, e});
                return;
            }

            this.Invalidate();
        }

        public event EventHandler requestFocus;

        /// <summary>
        /// Adding removes the handler first, so the same handler is registered at most once however
        /// often it is added.
        /// </summary>
        public event EventHandler RequestFocus
        {
            add
            {
                this.requestFocus -= value;
                this.requestFocus += value;
            }
            remove { this.requestFocus -= value; }
        }

        /// <summary>
        /// Raises RequestFocus on the UI thread, re-posting itself when called from another thread.
        /// </summary>
        private void FireRequestFocus(object sender, EventArgs e)
        {
            if (this.requestFocus != null)
            {
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new EventHandler(FireRequestFocus), new object[] {sender, e});
                    return;
                }
                this.requestFocus(sender, e);
            }
        }

        /// <summary>
        /// Runs on the UI thread, asks the host to bring the console forward, takes focus and
        /// queues the request; the key handlers later complete it with Resume.
        /// </summary>
        private void PSDConsole_ReadKeyHandler(object sender, ReadKeyArgs e)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new ReadKeyEventHandler(PSDConsole_ReadKeyHandler), new object[] {sender, e});
                return;
            }

            this.FireRequestFocus(this, EventArgs.Empty);
            this.Focus();
            this.readKeys.Enqueue(e);
        }

        /// <summary>
        /// Same as the read-key handler, but the request waits in readLines until Return ends it or
        /// the debug session ends.
        /// </summary>
        private void PSDConsole_ReadLineHandler(object sender, ReadLineArgs e)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new ReadLineEventHandler(PSDConsole_ReadLineHandler), new object[] {sender, e});
                return;
            }

            this.FireRequestFocus(this, EventArgs.Empty);

            this.Focus();
            this.readLines.Enqueue(e);
        }

        /// <summary>
        /// Queues the object for the loop script in the private runspace, so it is formatted and
        /// written asynchronously and in queue order.
        /// </summary>
        internal void AddDataToOutPut(object de)
        {
            this.LiveWriter.AddData(de);
        }

        public void BeginInit()
        {
        }

        /// <summary>
        /// Resets the buffer cell colours once designer initialization has set the colour
        /// properties.
        /// </summary>
        public void EndInit()
        {
            this.RawUI.ResetCellColors();
        }
    }
}
