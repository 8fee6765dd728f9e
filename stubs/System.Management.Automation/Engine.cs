// STAND-IN: the connection of a Runspace to its engine process (stubs/PowerShellEngine, the real PowerShell 7),
// over the process's stdin/stdout in ActiveScriptLibLib.Wire's line encoding. The engine's host calls are made
// here on the PSHost the project passed to RunspaceFactory.CreateRunspace, each on a thread of its own, and
// answered; values come back as PSObjects carrying text and first-level properties.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation.Host;
using System.Reflection;
using System.Text;
using System.Threading;
using ActiveScriptLibLib;

namespace System.Management.Automation.Runspaces
{
    internal class EngineConnection
    {
        private readonly Runspace _runspace;
        private readonly Process _process;
        private readonly TextWriter _input;
        private readonly Dictionary<string, Pipeline> _pipelines = new Dictionary<string, Pipeline>();
        private readonly Dictionary<string, string[]> _replies = new Dictionary<string, string[]>();
        private int _next;
        private bool _closed;

        /// <summary>The engine process: the stand-in's engine program in PowerShellEngine/ beside this assembly.</summary>
        internal static ProcessStartInfo EngineStartInfo(string arguments)
        {
            // CodeBase: where the assembly was loaded from, also when a test runner shadow-copies it
            string engine = Path.Combine(Path.GetDirectoryName(new Uri(typeof(EngineConnection).Assembly.CodeBase).LocalPath), "PowerShellEngine", "PowerShellEngine.dll");
            return new ProcessStartInfo("dotnet", "\"" + engine + "\" " + arguments) { UseShellExecute = false };
        }

        public EngineConnection(Runspace runspace)
        {
            _runspace = runspace;
            ProcessStartInfo info = EngineStartInfo("");
            info.RedirectStandardInput = info.RedirectStandardOutput = true;
            info.StandardOutputEncoding = new UTF8Encoding(false);
            _process = Process.Start(info);
            _input = new StreamWriter(_process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
            new Thread(Read) { IsBackground = true }.Start();
        }

        private string NextId() { return Interlocked.Increment(ref _next).ToString(); }

        private void Send(params object[] fields)
        {
            lock (_input)
            {
                try { _input.WriteLine(Wire.Encode(fields)); } catch (IOException) { } catch (ObjectDisposedException) { }
            }
        }

        /// <summary>Sends kind, id, fields and waits for "reply", id, "ok" or "error", results.</summary>
        private string[] Request(string kind, params object[] fields)
        {
            string id = NextId();
            lock (_replies)
            {
                Send(new object[] { kind, id }.Concat(fields).ToArray());
                while (!_replies.ContainsKey(id) && !_closed) Monitor.Wait(_replies);
                if (_closed && !_replies.ContainsKey(id)) throw new RuntimeException("The PowerShell engine has ended.");
                string[] reply = _replies[id];
                _replies.Remove(id);
                if (reply[2] == "error") throw new ParseException(reply[3]);
                return reply;
            }
        }

        public void Open(IEnumerable<ScriptConfigurationEntry> scripts, Dictionary<string, object> variables)
        {
            foreach (ScriptConfigurationEntry script in scripts) Send("script", script.Name, script.Definition);
            foreach (KeyValuePair<string, object> variable in variables) SetVariable(variable.Key, variable.Value);
            Request("open");
        }

        public void SetVariable(string name, object value)
        {
            List<object> fields = new List<object> { "var", name };
            Codec.Encode(fields, value);
            Send(fields.ToArray());
        }

        public void Invoke(Pipeline pipeline, bool nested)
        {
            pipeline.Id = NextId();
            lock (_pipelines) _pipelines[pipeline.Id] = pipeline;
            if (nested)
                Send("nested", pipeline.Id, pipeline.Commands[0].CommandText);
            else
            {
                List<object> fields = new List<object> { "invoke", pipeline.Id, pipeline.Commands.Any(c => c.MergesErrors) ? 1 : 0 };
                foreach (Command command in pipeline.Commands) fields.AddRange(new object[] { command.CommandText, command.UseLocalScope ? 1 : 0 });
                Send(fields.ToArray());
            }
        }

        public void Stop(Pipeline pipeline) { Send("stop", pipeline.Id); }

        /// <summary>The parsed script in the shape StatementParser reads (its engine's ParseScriptBlock).</summary>
        internal ScriptBlock ParseScriptBlock(string script)
        {
            string[] reply = Request("parse", script);
            ScriptBlock block = new ScriptBlock();
            List<ParseTreeNode> last = new List<ParseTreeNode>();
            for (int i = 3; i + 3 < reply.Length; i += 4)
            {
                int depth = int.Parse(reply[i]);
                ParseTreeNode node = (ParseTreeNode)Activator.CreateInstance(Type.GetType("System.Management.Automation." + reply[i + 1]));
                node.NodeToken = new Token { LineNumber = int.Parse(reply[i + 2]) };
                (depth == 0 ? block.end : last[depth - 1]).Add(reply[i + 3], node);
                if (last.Count > depth) last[depth] = node; else last.Add(node);
            }
            return block;
        }

        public void Close()
        {
            Send("close");
            if (!_process.WaitForExit(10000)) _process.Kill();
        }

        private void Read()
        {
            string line;
            try
            {
                while ((line = _process.StandardOutput.ReadLine()) != null)
                {
                    string[] m = Wire.Decode(line);
                    switch (m[0])
                    {
                        case "reply":
                            lock (_replies) { _replies[m[1]] = m; Monitor.PulseAll(_replies); }
                            break;
                        case "host":
                            new Thread(() => HostCall(m)) { IsBackground = true }.Start();
                            break;
                        case "out":
                        case "err":
                        case "state":
                            Deliver(m[0] == "out" ? "Output" : m[0] == "err" ? "Error" : "State", m);
                            break;
                    }
                }
            }
            catch (IOException) { }
            lock (_replies) { _closed = true; Monitor.PulseAll(_replies); }
            lock (_pipelines)
                foreach (Pipeline pipeline in _pipelines.Values.Where(p => p.PipelineStateInfo.State < PipelineState.Stopped).ToList())
                    pipeline.SetState(PipelineState.Failed, new RuntimeException("The PowerShell engine has ended."));
        }

        /// <summary>Output, Error or State of a pipeline: kind, id, then the value.</summary>
        private void Deliver(string kind, string[] m)
        {
            Pipeline pipeline;
            lock (_pipelines) _pipelines.TryGetValue(m[1], out pipeline);
            if (pipeline == null) return;
            int at = 2;
            if (kind == "State")
            {
                PipelineState state = (PipelineState)Enum.Parse(typeof(PipelineState), m[at++]);
                pipeline.SetState(state, at < m.Length ? Codec.Record(m, ref at).Exception : null);
            }
            else
            {
                object value = Codec.Decode(m, ref at);
                if (kind == "Output") pipeline.Output.Add(value == null ? null : PSObject.AsPSObject(value));
                else pipeline.Error.Add(value);
            }
        }

        /// <summary>"host", id, method, arguments: made on the project's host; answered "ret", id, "ok" or "error", results.</summary>
        private void HostCall(string[] m)
        {
            List<object> result = new List<object> { "ret", m[1], "ok" };
            try
            {
                PSHost host = _runspace.Host;
                PSHostUserInterface ui = host == null ? null : host.UI;
                switch (m[2])
                {
                    case "Output":
                    case "Error":
                    case "State": Deliver(m[2], m.Skip(2).ToArray()); break;
                    case "Name": result.Add(host.Name); break;
                    case "Version": result.Add(host.Version); break;
                    case "InstanceId": result.Add(host.InstanceId); break;
                    case "CurrentCulture": result.Add(host.CurrentCulture.Name); break;
                    case "CurrentUICulture": result.Add(host.CurrentUICulture.Name); break;
                    case "SetShouldExit": host.SetShouldExit(int.Parse(m[3])); break;
                    case "Invoke": Codec.Invoke(m, result); break;
                    case "Write": ui.Write(m[3]); break;
                    case "WriteColor": ui.Write(Color(m[3]), Color(m[4]), m[5]); break;
                    case "WriteLine": ui.WriteLine(m[3]); break;
                    case "WriteLineColor": ui.WriteLine(Color(m[3]), Color(m[4]), m[5]); break;
                    case "WriteErrorLine": ui.WriteErrorLine(m[3]); break;
                    case "WriteDebugLine": ui.WriteDebugLine(m[3]); break;
                    case "WriteVerboseLine": ui.WriteVerboseLine(m[3]); break;
                    case "WriteWarningLine": ui.WriteWarningLine(m[3]); break;
                    case "WriteProgress":
                        ui.WriteProgress(long.Parse(m[3]), new ProgressRecord(m[4], m[5]) { PercentComplete = int.Parse(m[6]) });
                        break;
                    case "ReadLine": result.Add(ui.ReadLine()); break;
                    case "Prompt":
                        Collection<FieldDescription> fields = new Collection<FieldDescription>();
                        for (int i = 5; i + 1 < m.Length; i += 2) fields.Add(new FieldDescription(m[i]) { Label = m[i + 1] });
                        foreach (KeyValuePair<string, PSObject> answer in ui.Prompt(m[3], m[4], fields))
                            result.AddRange(new object[] { answer.Key, answer.Value == null ? "" : answer.Value.ToString() });
                        break;
                    case "PromptForChoice":
                        result.Add(ui.PromptForChoice(m[3], m[4], new Collection<ChoiceDescription>(m.Skip(6).Select(l => new ChoiceDescription(l)).ToList()), int.Parse(m[5])));
                        break;
                    case "RawGet":
                        object value = typeof(PSHostRawUserInterface).GetProperty(m[3]).GetValue(ui.RawUI, null);
                        if (value is Size) result.AddRange(new object[] { ((Size)value).Width, ((Size)value).Height });
                        else if (value is Coordinates) result.AddRange(new object[] { ((Coordinates)value).X, ((Coordinates)value).Y });
                        else result.Add(value);
                        break;
                    case "RawSet":
                        PropertyInfo property = typeof(PSHostRawUserInterface).GetProperty(m[3]);
                        Type type = property.PropertyType;
                        property.SetValue(ui.RawUI, type == typeof(Coordinates) ? new Coordinates(int.Parse(m[4]), int.Parse(m[5]))
                            : type == typeof(Size) ? new Size(int.Parse(m[4]), int.Parse(m[5])) : type == typeof(int) ? int.Parse(m[4])
                            : type == typeof(ConsoleColor) ? (object)Color(m[4]) : m[4], null);
                        break;
                    case "ReadKey":
                        KeyInfo key = ui.RawUI.ReadKey((ReadKeyOptions)int.Parse(m[3]));
                        result.AddRange(new object[] { key.VirtualKeyCode, key.Character == '\0' ? "" : key.Character.ToString(), (int)key.ControlKeyState, key.KeyDown });
                        break;
                    case "FlushInputBuffer": ui.RawUI.FlushInputBuffer(); break;
                    case "SetBufferContents": ui.RawUI.SetBufferContents(Rect(m, 3), Cell(m, 7)); break;
                    case "SetBufferContentsAt":
                        BufferCell[,] contents = new BufferCell[int.Parse(m[5]), int.Parse(m[6])];
                        for (int i = 0; i < contents.Length; i++) contents[i / contents.GetLength(1), i % contents.GetLength(1)] = Cell(m, 7 + 4 * i);
                        ui.RawUI.SetBufferContents(new Coordinates(int.Parse(m[3]), int.Parse(m[4])), contents);
                        break;
                    case "GetBufferContents":
                        BufferCell[,] cells = ui.RawUI.GetBufferContents(Rect(m, 3));
                        result.AddRange(new object[] { cells.GetLength(0), cells.GetLength(1) });
                        foreach (BufferCell cell in cells) result.AddRange(new object[] { cell.Character, cell.ForegroundColor, cell.BackgroundColor, cell.BufferCellType });
                        break;
                    case "ScrollBufferContents":
                        ui.RawUI.ScrollBufferContents(Rect(m, 3), new Coordinates(int.Parse(m[7]), int.Parse(m[8])), Rect(m, 9), Cell(m, 13));
                        break;
                }
            }
            catch (Exception e)
            {
                result = new List<object> { "ret", m[1], "error", e.Message };
            }
            Send(result.ToArray());
        }

        private static ConsoleColor Color(string name) { return (ConsoleColor)Enum.Parse(typeof(ConsoleColor), name); }
        private static Rectangle Rect(string[] m, int at) { return new Rectangle(int.Parse(m[at]), int.Parse(m[at + 1]), int.Parse(m[at + 2]), int.Parse(m[at + 3])); }

        /// <summary>A cell: character, foreground, background, cell type.</summary>
        private static BufferCell Cell(string[] m, int at)
        {
            return new BufferCell(m[at].Length > 0 ? m[at][0] : ' ', Color(m[at + 1]), Color(m[at + 2]), (BufferCellType)Enum.Parse(typeof(BufferCellType), m[at + 3]));
        }
    }

    /// <summary>Values as the engine sends them (see the engine's Codec).</summary>
    internal static class Codec
    {
        private static readonly Type[] Primitives = { typeof(string), typeof(bool), typeof(char), typeof(int), typeof(long), typeof(double), typeof(decimal), typeof(byte), typeof(short), typeof(float), typeof(uint), typeof(ulong) };

        // objects handed to the engine by reference, by id
        private static readonly List<object> References = new List<object>();

        /// <summary>n; p type text; or r id type count method-names: an object of this process, by reference.</summary>
        public static void Encode(List<object> f, object value)
        {
            if (value == null)
                f.Add("n");
            else if (Primitives.Contains(value.GetType()))
                f.AddRange(new object[] { "p", value.GetType().Name, Convert.ToString(value, CultureInfo.InvariantCulture) });
            else
            {
                int id;
                lock (References)
                {
                    id = References.FindIndex(r => ReferenceEquals(r, value));
                    if (id < 0) { References.Add(value); id = References.Count - 1; }
                }
                List<string> methods = value.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => !m.IsSpecialName && m.DeclaringType != typeof(object) && m.DeclaringType != typeof(MarshalByRefObject)).Select(m => m.Name).ToList();
                f.AddRange(new object[] { "r", id, value.GetType().FullName, methods.Count });
                f.AddRange(methods);
            }
        }

        /// <summary>"host", id, "Invoke", object id, method, argument count, arguments: a method call the engine
        /// makes on an object of this process; its result is encoded, v for a void method.</summary>
        public static void Invoke(string[] m, List<object> result)
        {
            object target;
            lock (References) target = References[int.Parse(m[3])];
            int at = 6;
            object[] arguments = new object[int.Parse(m[5])];
            for (int n = 0; n < arguments.Length; n++) arguments[n] = Decode(m, ref at);
            MethodInfo method = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).First(x => x.Name == m[4] && x.GetParameters().Length == arguments.Length);
            ParameterInfo[] parameters = method.GetParameters();
            for (int n = 0; n < arguments.Length; n++)
                if (arguments[n] != null && !parameters[n].ParameterType.IsInstanceOfType(arguments[n]))
                    arguments[n] = Convert.ChangeType(arguments[n], parameters[n].ParameterType, CultureInfo.InvariantCulture);
            object value = method.Invoke(target, arguments);
            if (method.ReturnType == typeof(void)) result.Add("v");
            else Encode(result, value);
        }

        public static object Decode(string[] f, ref int i)
        {
            switch (f[i++])
            {
                case "n": return null;
                case "p":
                    string typeName = f[i];
                    Type type = Primitives.First(t => t.Name == typeName);
                    i += 2;
                    return Convert.ChangeType(f[i - 1], type, CultureInfo.InvariantCulture);
                case "e": i--; return Record(f, ref i);
                case "r": lock (References) return References[int.Parse(f[i++])];
                case "a":
                    object[] items = new object[int.Parse(f[i++])];
                    for (int n = 0; n < items.Length; n++) items[n] = Decode(f, ref i);
                    return items;
                default:
                    string text = f[i];
                    int count = int.Parse(f[i + 1]);
                    i += 2;
                    List<PSMemberInfo> members = new List<PSMemberInfo>();
                    for (int n = 0; n < count; n++)
                    {
                        string name = f[i];
                        PSMemberTypes memberType;
                        if (!Enum.TryParse(f[i + 1], out memberType)) memberType = PSMemberTypes.Property;
                        i += 2;
                        object value = Decode(f, ref i);
                        // Each member returns the value captured when the line was decoded, one
                        // level deep. A real PSObject reads its members from a live base object.
                        members.Add(new PSMemberInfo(name, memberType, () => value));
                    }
                    return new PSObject(text, members);
            }
        }

        /// <summary>e, exception kind, message, details, line number, offset, line, command.</summary>
        public static ErrorRecord Record(string[] f, ref int i)
        {
            string kind = f[i + 1], message = f[i + 2];
            Exception exception = kind == "ParseException" ? new ParseException(message)
                : kind == "CommandNotFoundException" ? new CommandNotFoundException(message)
                : kind == "RuntimeException" ? new RuntimeException(message) : new Exception(message);
            // Every record gets an empty error id, the category NotSpecified and no target object,
            // and any exception kind other than the three named becomes a plain Exception. Records
            // from the real engine keep the error id, category, target and exception type it set.
            ErrorRecord record = new ErrorRecord(exception, "", ErrorCategory.NotSpecified, null);
            if (f[i + 3].Length > 0) record.ErrorDetails = new ErrorDetails(f[i + 3]);
            if (f[i + 4] != "0" || f[i + 7].Length > 0)
                record.InvocationInfo = new InvocationInfo(int.Parse(f[i + 4]), int.Parse(f[i + 5]), f[i + 6], f[i + 7]);
            if (exception is RuntimeException) ((RuntimeException)exception).ErrorRecord = record;
            i += 8;
            return record;
        }
    }
}

namespace Microsoft.PowerShell
{
    using System.Management.Automation.Runspaces;

    public static class ConsoleShell
    {
        /// <summary>Runs each configured script in the engine's console host, with this console attached.</summary>
        public static int Start(RunspaceConfiguration configuration, string bannerText, string helpText, string[] args)
        {
            // This differs from Microsoft.PowerShell.ConsoleShell.Start, which opens an
            // interactive console shell that shows bannerText and uses helpText. This stub ignores
            // both texts. It runs each configured script to its end in a separate engine process
            // with args appended, and it returns the exit code of the last one, or 0 when there
            // are no scripts.
            int exitCode = 0;
            foreach (ScriptConfigurationEntry script in configuration.Scripts)
            {
                string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ps1");
                File.WriteAllText(file, script.Definition);
                using (Process process = Process.Start(EngineConnection.EngineStartInfo("-NoProfile -File \"" + file + "\" " + string.Join(" ", args))))
                {
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
                File.Delete(file);
            }
            return exitCode;
        }
    }
}
