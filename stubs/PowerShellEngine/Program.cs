// STAND-IN: the engine half of the System.Management.Automation stand-in (stubs/System.Management.Automation).
// It runs the real PowerShell 7 engine (NuGet Microsoft.PowerShell.SDK), one process per Runspace of the
// stand-in, and speaks its line protocol over stdin/stdout (ActiveScriptLibLib.Wire's encoding: one message a
// line, fields split by tabs). Every call the engine makes on its host is sent to the stand-in, which makes it
// on the project's PSHost, and waits for the answer; while it waits, nested pipelines asked for by the project
// run here, on the engine's pipeline thread. With arguments it is the stand-in powershell.exe: the console host.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Threading;
using ActiveScriptLibLib;

namespace PowerShellEngine
{
    internal static class Program
    {
        private static TextWriter _out;
        private static Runspace _runspace;
        private static readonly Dictionary<string, Pipeline> _pipelines = new Dictionary<string, Pipeline>();
        private static readonly List<SessionStateFunctionEntry> _scripts = new List<SessionStateFunctionEntry>();
        private static readonly Dictionary<string, object> _variables = new Dictionary<string, object>();
        // answers to host calls and nested pipelines, taken by the pipeline thread while it waits in a host call
        internal static readonly BlockingCollection<string[]> Inbox = new BlockingCollection<string[]>();

        private static int Main(string[] args)
        {
            if (args.Length > 0)
                return Microsoft.PowerShell.ConsoleShell.Start(null, null, args);
            _out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            Console.SetOut(Console.Error);
            // this thread reads; answers for the waiting pipeline thread go to Inbox, the rest to a worker,
            // so that host calls made while the runspace opens can be answered
            BlockingCollection<string[]> work = new BlockingCollection<string[]>();
            Thread worker = new Thread(() =>
            {
                foreach (string[] m in work.GetConsumingEnumerable())
                {
                    try
                    {
                        Handle(m);
                    }
                    catch (Exception e)
                    {
                        if (m[0] == "open" || m[0] == "parse") Send("reply", m[1], "error", e.Message);
                    }
                }
            });
            worker.Start();
            TextReader input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            string line;
            while ((line = input.ReadLine()) != null)
            {
                string[] m = Wire.Decode(line);
                if (m[0] == "ret" || m[0] == "nested") Inbox.Add(m);
                else work.Add(m);
            }
            work.CompleteAdding();
            worker.Join(5000);
            Environment.Exit(0);
            return 0;
        }

        internal static void Send(params object[] fields)
        {
            lock (_out) _out.WriteLine(Wire.Encode(fields));
        }

        private static void Handle(string[] m)
        {
            switch (m[0])
            {
                case "script": _scripts.Add(new SessionStateFunctionEntry(m[1], m[2])); break;
                case "var":
                    int at = 2;
                    object value = Codec.Decode(m, ref at);
                    if (_runspace == null) _variables[m[1]] = value;
                    else _runspace.SessionStateProxy.SetVariable(m[1], value);
                    break;
                case "open":
                    InitialSessionState state = InitialSessionState.CreateDefault2();
                    state.Commands.Add(_scripts);
                    foreach (KeyValuePair<string, object> variable in _variables)
                        state.Variables.Add(new SessionStateVariableEntry(variable.Key, variable.Value, null));
                    _runspace = RunspaceFactory.CreateRunspace(new ForwardingHost(), state);
                    _runspace.Open();
                    Send("reply", m[1], "ok");
                    break;
                case "parse": Send(new object[] { "reply", m[1], "ok" }.Concat(Codec.Statements(m[2])).ToArray()); break;
                case "invoke": Invoke(m); break;
                case "stop":
                    Pipeline pipeline;
                    if (_pipelines.TryGetValue(m[1], out pipeline)) pipeline.StopAsync();
                    break;
                case "close":
                    _runspace?.Close();
                    Environment.Exit(0);
                    break;
            }
        }

        /// <summary>"invoke", id, merge errors into output (1/0), then each command's script and whether it runs in a local scope.</summary>
        private static void Invoke(string[] m)
        {
            string id = m[1];
            Pipeline pipeline = _runspace.CreatePipeline();
            for (int i = 3; i + 1 < m.Length; i += 2)
                pipeline.Commands.AddScript(m[i], m[i + 1] == "1");
            if (m[2] == "1")
                foreach (Command command in pipeline.Commands)
                    command.MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);
            _pipelines[id] = pipeline;
            // output, errors and states are host calls: the script waits while the project handles them
            pipeline.Output.DataReady += (s, e) => { foreach (PSObject o in pipeline.Output.NonBlockingRead()) HostCall.Call(Codec.Value(new List<object> { "Output", id }, o, 1)); };
            pipeline.Error.DataReady += (s, e) => { foreach (object o in pipeline.Error.NonBlockingRead()) HostCall.Call(Codec.Value(new List<object> { "Error", id }, o, 1)); };
            pipeline.StateChanged += (s, e) => HostCall.Call(State(new List<object> { "State", id }, e.PipelineStateInfo.State, e.PipelineStateInfo.Reason));
            pipeline.Input.Close();
            pipeline.InvokeAsync();
        }

        internal static object[] State(List<object> fields, PipelineState state, Exception reason)
        {
            fields.Add(state.ToString());
            if (reason != null) Codec.Error(fields, reason);
            return fields.ToArray();
        }

        /// <summary>Runs a nested pipeline on this (the pipeline's) thread: "nested", id, script.</summary>
        internal static void RunNested(string[] m)
        {
            try
            {
                Pipeline nested = _runspace.CreateNestedPipeline(m[2], false);
                foreach (PSObject o in nested.Invoke())
                    Send(Codec.Value(new List<object> { "out", m[1] }, o, 1));
                foreach (object error in nested.Error.NonBlockingRead())
                    Send(Codec.Value(new List<object> { "err", m[1] }, error, 1));
                Send(State(new List<object> { "state", m[1] }, PipelineState.Completed, null));
            }
            catch (Exception e)
            {
                Send(State(new List<object> { "state", m[1] }, PipelineState.Failed, e));
            }
        }
    }

    /// <summary>
    /// Objects of the stand-in's process, handed in by reference: each is a PSObject here whose methods call
    /// back to that process (host call "Invoke"), and which goes back out as the same object.
    /// </summary>
    public static class References
    {
        private static readonly Dictionary<string, PSObject> _proxies = new Dictionary<string, PSObject>();

        internal static PSObject Proxy(string id, string typeName, IEnumerable<string> methods)
        {
            lock (_proxies)
            {
                PSObject proxy;
                if (_proxies.TryGetValue(id, out proxy)) return proxy;
                proxy = new PSObject();
                proxy.TypeNames.Insert(0, typeName);
                proxy.Properties.Add(new PSNoteProperty("__ref", id));
                foreach (string method in methods.Distinct())
                    proxy.Methods.Add(new PSScriptMethod(method, ScriptBlock.Create("[PowerShellEngine.References]::Call('" + id + "', '" + method + "', $args)")));
                _proxies[id] = proxy;
                return proxy;
            }
        }

        internal static string IdOf(object value)
        {
            PSObject proxy = value as PSObject;
            return proxy == null || proxy.Properties["__ref"] == null ? null : (string)proxy.Properties["__ref"].Value;
        }

        public static object Call(string id, string method, object[] arguments)
        {
            List<object> f = new List<object> { "Invoke", id, method, arguments.Length };
            foreach (object argument in arguments) Codec.Value(f, argument, 0);
            string[] result = HostCall.Call(f.ToArray());
            int at = 2;
            return Codec.Decode(result, ref at);
        }
    }

    /// <summary>How values, errors and parsed statements travel to the stand-in.</summary>
    internal static class Codec
    {
        private static readonly Type[] Primitives = { typeof(string), typeof(bool), typeof(char), typeof(int), typeof(long), typeof(double), typeof(decimal), typeof(byte), typeof(short), typeof(float), typeof(uint), typeof(ulong) };

        /// <summary>A value the stand-in sends: n, p type text, r id type count method-names (an object of its process), or v (a void method's nothing).</summary>
        public static object Decode(string[] f, ref int i)
        {
            switch (f[i++])
            {
                case "p":
                    string typeName = f[i];
                    Type type = Primitives.First(t => t.Name == typeName);
                    i += 2;
                    return Convert.ChangeType(f[i - 1], type, CultureInfo.InvariantCulture);
                case "v":
                    return System.Management.Automation.Internal.AutomationNull.Value;
                case "r":
                    int count = int.Parse(f[i + 2]);
                    PSObject proxy = References.Proxy(f[i], f[i + 1], f.Skip(i + 3).Take(count));
                    i += 3 + count;
                    return proxy;
                default:
                    return null;
            }
        }

        /// <summary>n: null; p type text: a primitive; e ...: an error record; a count values: an array;
        /// o text count (name membertype value)*: any other object, its properties to the given depth.</summary>
        public static object[] Value(List<object> f, object value, int depth)
        {
            object baseObject = value is PSObject ps ? ps.BaseObject : value;
            if (References.IdOf(value) != null)
                f.AddRange(new object[] { "r", References.IdOf(value) });
            else if (value == null || baseObject == null)
                f.Add("n");
            else if (Primitives.Contains(baseObject.GetType()))
                f.AddRange(new object[] { "p", baseObject.GetType().Name, Convert.ToString(baseObject, CultureInfo.InvariantCulture) });
            else if (baseObject is ErrorRecord record)
                Record(f, record);
            else if (baseObject is IList list && depth >= 0)
            {
                f.AddRange(new object[] { "a", Math.Min(list.Count, 100) });
                foreach (object item in list.Cast<object>().Take(100)) Value(f, item, depth - 1);
            }
            else
            {
                PSObject o = PSObject.AsPSObject(value);
                List<PSPropertyInfo> properties = depth > 0 ? o.Properties.Take(50).ToList() : new List<PSPropertyInfo>();
                f.AddRange(new object[] { "o", Text(o), properties.Count });
                foreach (PSPropertyInfo property in properties)
                {
                    f.AddRange(new object[] { property.Name, property.MemberType.ToString() });
                    object propertyValue;
                    try { propertyValue = property.Value; } catch (Exception e) { propertyValue = e.Message; }
                    // a variable's value is as deep as the variable: the debugger's variable lists expand it
                    Value(f, propertyValue, baseObject is PSVariable && property.Name == "Value" ? depth : depth - 1);
                }
            }
            return f.ToArray();
        }

        private static string Text(object o)
        {
            try { return o.ToString(); } catch (Exception e) { return e.Message; }
        }

        /// <summary>e, exception kind, message, details, line number, offset, line, command.</summary>
        public static void Record(List<object> f, ErrorRecord record)
        {
            InvocationInfo info = record.InvocationInfo;
            string kind = record.Exception is ParseException || record.Exception is ParentContainsErrorRecordException && record.FullyQualifiedErrorId.Contains("Parse") ? "ParseException"
                : record.Exception is CommandNotFoundException ? "CommandNotFoundException"
                : record.Exception is RuntimeException ? "RuntimeException" : "Exception";
            f.AddRange(new object[] { "e", kind, record.Exception?.Message ?? "", record.ErrorDetails?.Message ?? "",
                info?.ScriptLineNumber ?? 0, info?.OffsetInLine ?? 0, info?.Line ?? "", info?.MyCommand?.Name ?? "" });
        }

        public static void Error(List<object> f, Exception reason)
        {
            if (reason is IContainsErrorRecord withRecord && withRecord.ErrorRecord != null)
                Record(f, withRecord.ErrorRecord);
            else
                Record(f, new ErrorRecord(reason, reason.GetType().Name, ErrorCategory.NotSpecified, null));
        }

        /// <summary>The script's statements in Windows PowerShell 1.0's node names: depth, kind, line (1-based), the field of its parent.</summary>
        public static List<object> Statements(string script)
        {
            Token[] tokens;
            ParseError[] errors;
            ScriptBlockAst ast = Parser.ParseInput(script, out tokens, out errors);
            List<object> f = new List<object>();
            if (errors.Length > 0) throw new ParseException(errors);
            Add(f, ast.EndBlock?.Statements, 0, "statements");
            return f;
        }

        private static void Add(List<object> f, IEnumerable<StatementAst> statements, int depth, string field)
        {
            foreach (StatementAst statement in statements ?? Enumerable.Empty<StatementAst>())
                Add(f, statement, depth, field);
        }

        private static void Node(List<object> f, string kind, Ast ast, int depth, string field)
        {
            f.AddRange(new object[] { depth, kind, ast.Extent.StartLineNumber, field });
        }

        private static void Add(List<object> f, StatementAst statement, int depth, string field)
        {
            switch (statement)
            {
                case AssignmentStatementAst: Node(f, "AssignmentStatementNode", statement, depth, field); break;
                case FunctionDefinitionAst function:
                    Node(f, "FunctionDeclarationNode", statement, depth, field);
                    Add(f, function.Body.EndBlock?.Statements, depth + 1, "body");
                    break;
                case IfStatementAst ifStatement:
                    Node(f, "ifStatementNode", statement, depth, field);
                    foreach (Tuple<PipelineBaseAst, StatementBlockAst> clause in ifStatement.Clauses)
                        Block(f, clause.Item2, depth + 1, "clauses");
                    if (ifStatement.ElseClause != null) Block(f, ifStatement.ElseClause, depth + 1, "clauses");
                    break;
                case ForEachStatementAst forEach:
                    Node(f, "foreachStatementNode", statement, depth, field);
                    Node(f, "PipelineNode", forEach.Condition, depth + 1, "expression");
                    Block(f, forEach.Body, depth + 1, "body");
                    break;
                case DoWhileStatementAst:
                case DoUntilStatementAst:
                    Node(f, "DoWhileStatementNode", statement, depth, field);
                    Block(f, ((LoopStatementAst)statement).Body, depth + 1, "body");
                    Node(f, "PipelineNode", ((LoopStatementAst)statement).Condition, depth + 1, "condition");
                    break;
                case LoopStatementAst loop:
                    Node(f, "ForWhileStatementNode", statement, depth, field);
                    Node(f, "PipelineNode", (Ast)loop.Condition ?? loop, depth + 1, "condition");
                    Block(f, loop.Body, depth + 1, "body");
                    break;
                case ReturnStatementAst:
                case BreakStatementAst:
                case ContinueStatementAst:
                case ExitStatementAst:
                case ThrowStatementAst:
                    Node(f, "FlowControlNode", statement, depth, field);
                    break;
                case BlockStatementAst block: Add(f, block.Body.Statements, depth, field); break;
                default: Node(f, "PipelineNode", statement, depth, field); break;
            }
        }

        private static void Block(List<object> f, StatementBlockAst block, int depth, string field)
        {
            Node(f, "StatementListNode", block, depth, field);
            Add(f, block.Statements, depth + 1, "statements");
        }
    }
}
