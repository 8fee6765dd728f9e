// STAND-IN: not Microsoft's Windows Script Host. Built as cscript.exe and copied to wscript.exe, it answers to
// `cscript.exe /D /E:vbs "file" args` and runs a plain subset of VBScript, one statement a line: comments,
// blank lines, Option Explicit, Dim, assignment of literals, variables, & and +, WScript.Echo (to stdout),
// WScript.Arguments(i) and .Count, Sub ... End Sub and calls to it. Anything else, or an undeclared name under
// Option Explicit, is a runtime error. Under /D it reports to the Process Debug Manager stand-in
// (stubs/ActiveScriptLibLib) at the loopback port its parent left in ACTIVESCRIPT_STANDIN_PORT.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using ActiveScriptLibLib;

namespace ScriptHost
{
	internal class ScriptException : Exception
	{
		public readonly int Number;
		public ScriptException(int number, string description) : base(description) { Number = number; }
	}

	internal class AbortException : Exception { }

	internal class Frame
	{
		public string Name;
		public int Line;
		public readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
	}

	internal class Sub
	{
		public string Name;
		public string[] Parameters;
		public int Start, End;
		public readonly List<int> Body = new List<int>();
	}

	internal class Program
	{
		private static string[] _Lines;
		private static string[] _Code;
		private static readonly List<int> _GlobalCode = new List<int>();
		private static readonly Dictionary<string, Sub> _Subs = new Dictionary<string, Sub>(StringComparer.OrdinalIgnoreCase);
		private static readonly List<Frame> _Frames = new List<Frame>();
		private static string[] _Arguments;
		private static bool _Explicit;
		private static string _File;

		// debugging state
		private static TextWriter _Debugger;
		private static readonly BlockingCollection<string[]> _Messages = new BlockingCollection<string[]>();
		private static readonly Dictionary<int, bool> _BreakPoints = new Dictionary<int, bool>();
		private static bool _Halt;
		private static BREAKRESUME_ACTION _Step = BREAKRESUME_ACTION.BREAKRESUMEACTION_CONTINUE;
		private static int _StepDepth;
		private static bool _Evaluating;

		private static int Main(string[] args)
		{
			bool debug = false;
			int i = 0;
			for (; i < args.Length && Regex.IsMatch(args[i], "^//?[A-Za-z]+(:[^/]*)?$") && !File.Exists(args[i]); i++)
				debug |= args[i].Equals("/D", StringComparison.OrdinalIgnoreCase) || args[i].Equals("//D", StringComparison.OrdinalIgnoreCase);
			if (i >= args.Length)
			{
				Console.Error.WriteLine("Usage: cscript [/D] [/E:vbs] scriptname.vbs [arguments]");
				return 1;
			}
			_File = args[i];
			_Arguments = args.Skip(i + 1).ToArray();
			_Lines = File.ReadAllText(_File).Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
			Parse();
			string port = Environment.GetEnvironmentVariable(Wire.PortVariable);
			if (debug && !string.IsNullOrEmpty(port))
				Connect(int.Parse(port));
			_Frames.Add(new Frame { Name = "Global code" });
			try
			{
				Run(_GlobalCode, _Frames[0]);
			}
			catch (AbortException)
			{
				return 1;
			}
			catch (ScriptException e)
			{
				int line = _Frames[_Frames.Count - 1].Line;
				Console.Error.WriteLine("{0}({1}, {2}) Microsoft VBScript runtime error: {3}", _File, line + 1, Column(line) + 1, e.Message);
				return 1;
			}
			return 0;
		}

		#region Parsing
		private static string StripComment(string line)
		{
			bool inString = false;
			for (int i = 0; i < line.Length; i++)
			{
				if (line[i] == '"') inString = !inString;
				else if (line[i] == '\'' && !inString) return line.Substring(0, i);
			}
			return Regex.IsMatch(line, @"^\s*rem(\s|$)", RegexOptions.IgnoreCase) ? "" : line;
		}

		private static int Column(int line) { return _Lines[line].Length - _Lines[line].TrimStart().Length; }

		/// <summary>Finds the statements, the subs and their bodies; Option Explicit, Dim and blank lines are no statements.</summary>
		private static void Parse()
		{
			_Code = _Lines.Select(l => StripComment(l).Trim()).ToArray();
			Sub current = null;
			for (int i = 0; i < _Code.Length; i++)
			{
				string code = _Code[i];
				Match sub = Regex.Match(code, @"^sub\s+(\w+)\s*(\((.*)\))?$", RegexOptions.IgnoreCase);
				if (code.Length == 0 || Regex.IsMatch(code, @"^dim\s", RegexOptions.IgnoreCase))
					continue;
				if (Regex.IsMatch(code, @"^option\s+explicit$", RegexOptions.IgnoreCase))
					_Explicit = true;
				else if (sub.Success)
				{
					current = new Sub { Name = sub.Groups[1].Value, Parameters = SplitNames(sub.Groups[3].Value), Start = i, End = _Code.Length };
					_Subs[current.Name] = current;
				}
				else if (Regex.IsMatch(code, @"^end\s+sub$", RegexOptions.IgnoreCase) && current != null)
				{
					current.End = i;
					current = null;
				}
				else
					(current == null ? _GlobalCode : current.Body).Add(i);
			}
		}

		private static string[] SplitNames(string names)
		{
			return names.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).ToArray();
		}

		/// <summary>The names that Dim declares between the given lines.</summary>
		private static void Declare(Frame frame, int from, int to)
		{
			for (int i = from; i < to; i++)
			{
				Match dim = Regex.Match(_Code[i], @"^dim\s+(.*)$", RegexOptions.IgnoreCase);
				if (dim.Success)
					foreach (string name in SplitNames(dim.Groups[1].Value))
						frame.Variables[name] = null;
			}
		}
		#endregion

		#region Running
		private static void Run(List<int> lines, Frame frame)
		{
			if (frame == _Frames[0])
				for (int i = 0; i < _Code.Length; i++)
					if (!_Subs.Values.Any(s => s.Start <= i && i <= s.End)) Declare(frame, i, i + 1);
			foreach (int line in lines)
			{
				frame.Line = line;
				BeforeStatement(line);
				try
				{
					Execute(_Code[line], frame);
				}
				catch (ScriptException e)
				{
					if (_Debugger == null) throw;
					// the debugger decides: abort ends the script, anything else skips the statement
					Break(BREAKREASON.BREAKREASON_ERROR, e);
				}
			}
		}

		private static void Execute(string statement, Frame frame)
		{
			Match m;
			if ((m = Regex.Match(statement, @"^wscript\.echo(\s+(.*))?$", RegexOptions.IgnoreCase)).Success)
				Console.WriteLine(string.Join(" ", Arguments(m.Groups[2].Value, frame).Select(Text)));
			else if ((m = Regex.Match(statement, @"^(set\s+)?([a-z_]\w*)\s*=(.*)$", RegexOptions.IgnoreCase)).Success)
			{
				object value = Evaluate(m.Groups[3].Value, frame);
				Scope(m.Groups[2].Value, frame)[m.Groups[2].Value] = value;
			}
			else if ((m = Regex.Match(statement, @"^call\s+(\w+)\s*(\((.*)\))?$", RegexOptions.IgnoreCase)).Success)
				Call(m.Groups[1].Value, Arguments(m.Groups[3].Value, frame));
			else if ((m = Regex.Match(statement, @"^(\w+)(\s+(.*)|\s*\((.*)\))?$", RegexOptions.IgnoreCase)).Success)
				Call(m.Groups[1].Value, Arguments(m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value, frame));
			else
				throw new ScriptException(1002, "Syntax error");
		}

		private static void Call(string name, List<object> arguments)
		{
			Sub sub;
			if (!_Subs.TryGetValue(name, out sub))
				throw new ScriptException(13, "Type mismatch: '" + name + "'");
			if (arguments.Count != sub.Parameters.Length)
				throw new ScriptException(450, "Wrong number of arguments or invalid property assignment: '" + name + "'");
			Frame frame = new Frame { Name = sub.Name };
			for (int i = 0; i < arguments.Count; i++)
				frame.Variables[sub.Parameters[i]] = arguments[i];
			Declare(frame, sub.Start, sub.End);
			_Frames.Add(frame);
			try
			{
				Run(sub.Body, frame);
			}
			finally
			{
				_Frames.Remove(frame);
			}
		}

		/// <summary>The scope that holds a name: the frame's, the global one, or (without Option Explicit) the frame's anew.</summary>
		private static Dictionary<string, object> Scope(string name, Frame frame)
		{
			if (frame.Variables.ContainsKey(name)) return frame.Variables;
			if (_Frames[0].Variables.ContainsKey(name)) return _Frames[0].Variables;
			if (_Explicit) throw new ScriptException(500, "Variable is undefined: '" + name + "'");
			frame.Variables[name] = null;
			return frame.Variables;
		}
		#endregion

		#region Expressions
		private static readonly Regex Token = new Regex(@"\s*(""([^""]|"""")*""|\d+(\.\d+)?|[a-z_][\w.]*|[&+(),])", RegexOptions.IgnoreCase);

		private class Tokens
		{
			public readonly List<string> Items = new List<string>();
			public int Position;
			public string Peek { get { return Position < Items.Count ? Items[Position] : null; } }
			public string Next() { return Items[Position++]; }
		}

		private static Tokens Tokenize(string text)
		{
			Tokens tokens = new Tokens();
			int at = 0;
			for (Match m = Token.Match(text); m.Success && m.Index == at; m = m.NextMatch())
			{
				tokens.Items.Add(m.Groups[1].Value);
				at = m.Index + m.Length;
			}
			if (text.Substring(at).Trim().Length > 0)
				throw new ScriptException(1002, "Syntax error");
			return tokens;
		}

		private static object Evaluate(string text, Frame frame)
		{
			Tokens tokens = Tokenize(text);
			object value = Expression(tokens, frame);
			if (tokens.Peek != null) throw new ScriptException(1025, "Expected end of statement");
			return value;
		}

		private static List<object> Arguments(string text, Frame frame)
		{
			Tokens tokens = Tokenize(text);
			List<object> values = new List<object>();
			while (tokens.Peek != null)
			{
				values.Add(Expression(tokens, frame));
				if (tokens.Peek == ",") tokens.Next();
				else if (tokens.Peek != null) throw new ScriptException(1025, "Expected end of statement");
			}
			return values;
		}

		private static object Expression(Tokens tokens, Frame frame)
		{
			object value = Term(tokens, frame);
			while (tokens.Peek == "&" || tokens.Peek == "+")
			{
				string op = tokens.Next();
				object right = Term(tokens, frame);
				value = op == "&" ? Text(value) + Text(right) : Add(value, right);
			}
			return value;
		}

		private static object Term(Tokens tokens, Frame frame)
		{
			if (tokens.Peek == null) throw new ScriptException(1002, "Syntax error");
			string token = tokens.Next();
			if (token == "(")
			{
				object value = Expression(tokens, frame);
				if (tokens.Peek != ")") throw new ScriptException(1006, "Expected ')'");
				tokens.Next();
				return value;
			}
			if (token.StartsWith("\"")) return token.Substring(1, token.Length - 2).Replace("\"\"", "\"");
			if (char.IsDigit(token[0])) return Number(token);
			if (token.Equals("wscript.arguments.count", StringComparison.OrdinalIgnoreCase)) return _Arguments.Length;
			if (token.Equals("wscript.arguments", StringComparison.OrdinalIgnoreCase) && tokens.Peek == "(")
			{
				tokens.Next();
				object index = Expression(tokens, frame);
				if (tokens.Peek != ")") throw new ScriptException(1006, "Expected ')'");
				tokens.Next();
				int i = (int)ToNumber(index);
				if (i < 0 || i >= _Arguments.Length) throw new ScriptException(9, "Subscript out of range");
				return _Arguments[i];
			}
			if (token.Contains(".") || tokens.Peek == "(") throw new ScriptException(13, "Type mismatch: '" + token + "'");
			return Scope(token, frame)[token];
		}

		private static object Number(string text)
		{
			int i;
			if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return i;
			return double.Parse(text, CultureInfo.InvariantCulture);
		}

		private static double ToNumber(object value)
		{
			double d;
			if (value == null) return 0;
			if (value is string && !double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
				throw new ScriptException(13, "Type mismatch");
			return Convert.ToDouble(value, CultureInfo.InvariantCulture);
		}

		private static object Add(object left, object right)
		{
			if ((left is string || left == null) && (right is string || right == null) && !(left == null && right == null))
				return Text(left) + Text(right);
			double sum = ToNumber(left) + ToNumber(right);
			// A whole sum within int range comes back as an int, so 1.5 + 1.5 yields 3 reported as
			// Integer. VBScript keeps that result a Double.
			return sum == Math.Floor(sum) && Math.Abs(sum) <= int.MaxValue ? (object)(int)sum : sum;
		}

		private static string Text(object value)
		{
			return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		private static string TypeName(object value)
		{
			// Every int is reported as Integer, so a literal such as 40000 shows as Integer here.
			// VBScript's Integer is 16-bit, and it would call that value a Long.
			return value == null ? "Empty" : value is string ? "String" : value is int ? "Integer" : "Double";
		}
		#endregion

		#region Debugging
		private static void Connect(int port)
		{
			TcpClient client = new TcpClient("127.0.0.1", port);
			StreamReader reader = new StreamReader(client.GetStream());
			_Debugger = new StreamWriter(client.GetStream()) { AutoFlush = true };
			new Thread(() =>
			{
				string line;
				try
				{
					while ((line = reader.ReadLine()) != null) _Messages.Add(Wire.Decode(line));
				}
				catch (IOException) { }
				_Messages.Add(new[] { "disconnect" });
			}) { IsBackground = true }.Start();
			Send("hello", Path.GetFullPath(_File), string.Join(",", _GlobalCode.Concat(_Subs.Values.SelectMany(s => s.Body)).OrderBy(l => l)));
			// the manager answers "go" once the debugger had its say (a first break, say)
			while (Handle(_Messages.Take()) != "go") { }
		}

		private static void Send(params object[] fields)
		{
			try { _Debugger.WriteLine(Wire.Encode(fields)); } catch (IOException) { }
		}

		/// <summary>Handles one message from the manager and returns its kind.</summary>
		private static string Handle(string[] m)
		{
			switch (m[0])
			{
				case "halt": _Halt = true; break;
				case "bp":
					int line = int.Parse(m[1]);
					if (m[2] == "0") _BreakPoints.Remove(line);
					else _BreakPoints[line] = m[2] == "2";
					break;
				case "disconnect":
					_Debugger = null;
					_BreakPoints.Clear();
					_Halt = false;
					_Step = BREAKRESUME_ACTION.BREAKRESUMEACTION_CONTINUE;
					break;
				case "eval":
					Frame frame = _Frames[_Frames.Count - 1 - int.Parse(m[2])];
					_Evaluating = true;
					try
					{
						// flag 1: an expression whose value comes back; else a statement
						string result = (uint.Parse(m[3]) & 1) != 0 ? Text(Evaluate(m[4], frame)) : "";
						if ((uint.Parse(m[3]) & 1) == 0) Execute(m[4], frame);
						Send("result", m[1], 0, result);
					}
					catch (ScriptException e)
					{
						Send("result", m[1], unchecked((int)0x800A0000) | e.Number, e.Message);
					}
					finally
					{
						_Evaluating = false;
					}
					break;
			}
			return m[0];
		}

		private static void BeforeStatement(int line)
		{
			if (_Debugger == null || _Evaluating) return;
			string[] message;
			while (_Messages.TryTake(out message)) Handle(message);
			int depth = _Frames.Count;
			bool enabled;
			if (_Halt)
				Break(BREAKREASON.BREAKREASON_DEBUGGER_HALT, null);
			else if (_Step == BREAKRESUME_ACTION.BREAKRESUMEACTION_STEP_INTO
				|| (_Step == BREAKRESUME_ACTION.BREAKRESUMEACTION_STEP_OVER && depth <= _StepDepth)
				|| (_Step == BREAKRESUME_ACTION.BREAKRESUMEACTION_STEP_OUT && depth < _StepDepth))
				Break(BREAKREASON.BREAKREASON_STEP, null);
			else if (_BreakPoints.TryGetValue(line, out enabled) && enabled)
				Break(BREAKREASON.BREAKREASON_BREAKPOINT, null);
		}

		/// <summary>Reports the break with every frame (innermost first) and serves the manager until it resumes.</summary>
		private static void Break(BREAKREASON reason, ScriptException error)
		{
			_Halt = false;
			int line = _Frames[_Frames.Count - 1].Line;
			if (error == null) Send("break", (int)reason, _Frames.Count, "", "", "", "", "");
			else Send("break", (int)reason, _Frames.Count, error.Number, error.Message, line, Column(line), _Lines[line]);
			for (int i = _Frames.Count - 1; i >= 0; i--)
			{
				List<object> fields = new List<object> { "frame", _Frames[i].Name, _Frames[i].Line };
				foreach (KeyValuePair<string, object> variable in _Frames[i].Variables)
					fields.AddRange(new[] { variable.Key, TypeName(variable.Value), Text(variable.Value) });
				Send(fields.ToArray());
			}
			while (true)
			{
				string[] m = _Messages.Take();
				if (Handle(m) == "disconnect") return;
				if (m[0] != "resume") continue;
				_Step = (BREAKRESUME_ACTION)int.Parse(m[1]);
				_StepDepth = _Frames.Count;
				if (_Step == BREAKRESUME_ACTION.BREAKRESUMEACTION_ABORT) throw new AbortException();
				return;
			}
		}
		#endregion
	}
}
