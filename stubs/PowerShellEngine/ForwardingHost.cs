// STAND-IN: the engine's host. Each call is sent to the stand-in as "host", id, method, arguments, and the
// pipeline thread waits for "ret", id, results; nested pipelines that arrive meanwhile run on this thread.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;
using System.Threading;

namespace PowerShellEngine
{
    internal static class HostCall
    {
        private static int _next;
        private static readonly Dictionary<string, string[]> _parked = new Dictionary<string, string[]>();

        public static string[] Call(params object[] fields)
        {
            string id = Interlocked.Increment(ref _next).ToString();
            Program.Send(new object[] { "host", id }.Concat(fields).ToArray());
            while (true)
            {
                string[] m;
                lock (_parked)
                    if (_parked.TryGetValue(id, out m))
                    {
                        _parked.Remove(id);
                        // "ret", id, "ok" or "error", results: the results start at [2]
                        if (m[2] == "error") throw new HostException(m[3]);
                        return m.Skip(1).ToArray();
                    }
                m = Program.Inbox.Take();
                if (m[0] == "nested") Program.RunNested(m);
                else lock (_parked) _parked[m[1]] = m;
            }
        }
    }

    internal class ForwardingHost : PSHost
    {
        private readonly ForwardingUI _ui = new ForwardingUI();

        public override string Name { get { return HostCall.Call("Name")[2]; } }
        public override Version Version { get { return new Version(HostCall.Call("Version")[2]); } }
        public override Guid InstanceId { get { return new Guid(HostCall.Call("InstanceId")[2]); } }
        public override PSHostUserInterface UI { get { return _ui; } }
        public override CultureInfo CurrentCulture { get { return CultureInfo.GetCultureInfo(HostCall.Call("CurrentCulture")[2]); } }
        public override CultureInfo CurrentUICulture { get { return CultureInfo.GetCultureInfo(HostCall.Call("CurrentUICulture")[2]); } }
        public override void SetShouldExit(int exitCode) { HostCall.Call("SetShouldExit", exitCode); }
        /// <summary>
        /// The nested-prompt and application-notification calls are not forwarded and do nothing
        /// here, so a script that asks for a nested prompt carries on at once instead of reaching
        /// the project's host.
        /// </summary>
        public override void EnterNestedPrompt() { }
        public override void ExitNestedPrompt() { }
        public override void NotifyBeginApplication() { }
        public override void NotifyEndApplication() { }
    }

    internal class ForwardingUI : PSHostUserInterface
    {
        private readonly ForwardingRawUI _raw = new ForwardingRawUI();

        public override PSHostRawUserInterface RawUI { get { return _raw; } }
        public override string ReadLine() { return HostCall.Call("ReadLine")[2]; }
        /// <summary>
        /// Secure input is read through the plain forwarded ReadLine and copied into a
        /// SecureString, so the project's host sees a ReadLine call, never ReadLineAsSecureString.
        /// </summary>
        public override SecureString ReadLineAsSecureString()
        {
            SecureString secure = new SecureString();
            foreach (char c in ReadLine()) secure.AppendChar(c);
            return secure;
        }
        public override void Write(string value) { HostCall.Call("Write", value); }
        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value) { HostCall.Call("WriteColor", foregroundColor, backgroundColor, value); }
        /// <summary>
        /// The no-argument WriteLine goes out as WriteLine with an empty string, so the project's
        /// host gets its WriteLine(string) overload rather than WriteLine().
        /// </summary>
        public override void WriteLine() { HostCall.Call("WriteLine", ""); }
        public override void WriteLine(string value) { HostCall.Call("WriteLine", value); }
        public override void WriteLine(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value) { HostCall.Call("WriteLineColor", foregroundColor, backgroundColor, value); }
        public override void WriteErrorLine(string value) { HostCall.Call("WriteErrorLine", value); }
        public override void WriteDebugLine(string message) { HostCall.Call("WriteDebugLine", message); }
        public override void WriteVerboseLine(string message) { HostCall.Call("WriteVerboseLine", message); }
        public override void WriteWarningLine(string message) { HostCall.Call("WriteWarningLine", message); }
        public override void WriteProgress(long sourceId, ProgressRecord record)
        {
            // Only the activity, status description and percent cross; the record's other fields,
            // such as CurrentOperation, SecondsRemaining, ParentActivityId and RecordType, are
            // dropped.
            HostCall.Call("WriteProgress", sourceId, record.Activity, record.StatusDescription, record.PercentComplete);
        }

        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            // Each field is sent as name and label only, and each answer comes back as a string
            // wrapped in a PSObject, whatever type the field asks for.
            string[] answer = HostCall.Call(new object[] { "Prompt", caption, message }.Concat(descriptions.SelectMany(d => new object[] { d.Name, d.Label })).ToArray());
            Dictionary<string, PSObject> result = new Dictionary<string, PSObject>();
            for (int i = 2; i + 1 < answer.Length; i += 2) result[answer[i]] = new PSObject(answer[i + 1]);
            return result;
        }

        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            // Only each choice's label is sent; the choices' help messages are dropped.
            return int.Parse(HostCall.Call(new object[] { "PromptForChoice", caption, message, defaultChoice }.Concat(choices.Select(c => c.Label)).ToArray())[2]);
        }

        /// <summary>
        /// Credential prompts are not forwarded: both overloads throw NotSupportedException instead
        /// of returning a PSCredential.
        /// </summary>
        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
        {
            throw new NotSupportedException("PromptForCredential");
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            throw new NotSupportedException("PromptForCredential");
        }
    }

    internal class ForwardingRawUI : PSHostRawUserInterface
    {
        private static string[] Get(string name) { return HostCall.Call("RawGet", name); }
        private static ConsoleColor Color(string name) { return (ConsoleColor)Enum.Parse(typeof(ConsoleColor), Get(name)[2]); }
        private static Size Size(string name) { string[] r = Get(name); return new Size(int.Parse(r[2]), int.Parse(r[3])); }
        private static Coordinates Coordinates(string name) { string[] r = Get(name); return new Coordinates(int.Parse(r[2]), int.Parse(r[3])); }

        public override ConsoleColor ForegroundColor { get { return Color("ForegroundColor"); } set { HostCall.Call("RawSet", "ForegroundColor", value); } }
        public override ConsoleColor BackgroundColor { get { return Color("BackgroundColor"); } set { HostCall.Call("RawSet", "BackgroundColor", value); } }
        public override Coordinates CursorPosition { get { return Coordinates("CursorPosition"); } set { HostCall.Call("RawSet", "CursorPosition", value.X, value.Y); } }
        public override Coordinates WindowPosition { get { return Coordinates("WindowPosition"); } set { HostCall.Call("RawSet", "WindowPosition", value.X, value.Y); } }
        public override int CursorSize { get { return int.Parse(Get("CursorSize")[2]); } set { HostCall.Call("RawSet", "CursorSize", value); } }
        public override Size BufferSize { get { return Size("BufferSize"); } set { HostCall.Call("RawSet", "BufferSize", value.Width, value.Height); } }
        public override Size WindowSize { get { return Size("WindowSize"); } set { HostCall.Call("RawSet", "WindowSize", value.Width, value.Height); } }
        public override Size MaxWindowSize { get { return Size("MaxWindowSize"); } }
        public override Size MaxPhysicalWindowSize { get { return Size("MaxPhysicalWindowSize"); } }
        public override bool KeyAvailable { get { return bool.Parse(Get("KeyAvailable")[2]); } }
        public override string WindowTitle { get { return Get("WindowTitle")[2]; } set { HostCall.Call("RawSet", "WindowTitle", value); } }

        public override KeyInfo ReadKey(ReadKeyOptions options)
        {
            string[] r = HostCall.Call("ReadKey", (int)options);
            return new KeyInfo(int.Parse(r[2]), r[3].Length > 0 ? r[3][0] : '\0', (ControlKeyStates)int.Parse(r[4]), bool.Parse(r[5]));
        }

        public override void FlushInputBuffer() { HostCall.Call("FlushInputBuffer"); }
        public override void SetBufferContents(Rectangle rectangle, BufferCell fill)
        {
            HostCall.Call(new object[] { "SetBufferContents", rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom }.Concat(Cell(fill)).ToArray());
        }
        public override void SetBufferContents(Coordinates origin, BufferCell[,] contents)
        {
            HostCall.Call(new object[] { "SetBufferContentsAt", origin.X, origin.Y, contents.GetLength(0), contents.GetLength(1) }.Concat(contents.Cast<BufferCell>().SelectMany(Cell)).ToArray());
        }
        public override BufferCell[,] GetBufferContents(Rectangle rectangle)
        {
            string[] r = HostCall.Call("GetBufferContents", rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom);
            BufferCell[,] cells = new BufferCell[int.Parse(r[2]), int.Parse(r[3])];
            for (int i = 0; i < cells.Length; i++) cells[i / cells.GetLength(1), i % cells.GetLength(1)] = Cell(r, 4 + 4 * i);
            return cells;
        }
        public override void ScrollBufferContents(Rectangle source, Coordinates destination, Rectangle clip, BufferCell fill)
        {
            HostCall.Call(new object[] { "ScrollBufferContents", source.Left, source.Top, source.Right, source.Bottom, destination.X, destination.Y, clip.Left, clip.Top, clip.Right, clip.Bottom }.Concat(Cell(fill)).ToArray());
        }

        /// <summary>A cell crosses as character, foreground, background, cell type.</summary>
        private static object[] Cell(BufferCell cell) { return new object[] { cell.Character, cell.ForegroundColor, cell.BackgroundColor, cell.BufferCellType }; }
        private static BufferCell Cell(string[] r, int at)
        {
            return new BufferCell(r[at].Length > 0 ? r[at][0] : ' ', Enum.Parse<ConsoleColor>(r[at + 1]), Enum.Parse<ConsoleColor>(r[at + 2]), Enum.Parse<BufferCellType>(r[at + 3]));
        }
    }
}
