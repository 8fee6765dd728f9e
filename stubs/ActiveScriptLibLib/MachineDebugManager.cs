// STAND-IN: not Microsoft's Process Debug Manager. A MachineDebugManager whose connection point takes the
// debugger's IMachineDebugManagerEvents sink, and which serves the stand-in script host (stubs/ScriptHost)
// over a loopback socket: a script host started with /D announces itself, and the manager then calls the
// sink and the connected IApplicationDebugger as the real manager does, carrying resume and step actions,
// breakpoints, variables and expression evaluation back to the script host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace ActiveScriptLibLib
{
	public class MachineDebugManager : IConnectionPointContainer, IConnectionPoint
	{
		private readonly TcpListener _Listener = new TcpListener(IPAddress.Loopback, 0);
		private IMachineDebugManagerEvents _Sink;

		public MachineDebugManager()
		{
			_Listener.Start();
			// the script host started next by this process inherits the address
			Environment.SetEnvironmentVariable(Wire.PortVariable, ((IPEndPoint)_Listener.LocalEndpoint).Port.ToString());
			new Thread(Accept) { IsBackground = true }.Start();
		}

		private void Accept()
		{
			try
			{
				uint cookie = 0;
				while (true)
				{
					TcpClient client = _Listener.AcceptTcpClient();
					RemoteDebugApplication app = new RemoteDebugApplication(client);
					uint appCookie = ++cookie;
					new Thread(() => app.Run(_Sink, appCookie)) { IsBackground = true }.Start();
				}
			}
			catch (SocketException) { }
			catch (ObjectDisposedException) { }
			catch (InvalidOperationException) { } // stopped before it listened
		}

		/// <summary>
		/// Returns this same connection point for any interface ID, whereas a connection point
		/// container answers an ID it does not serve with CONNECT_E_NOCONNECTION.
		/// </summary>
		public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP) { ppCP = this; }
		/// <summary>
		/// Enumerating connection points, and connections below, throws here, where the library
		/// returns an enumerator.
		/// </summary>
		public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) { throw new NotImplementedException(); }
		public void GetConnectionInterface(out Guid pIID) { pIID = new Guid("51973C2e-CB0C-11d0-B5C9-00A0244A0E7A"); }
		public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) { ppCPC = this; }
		/// <summary>
		/// Keeps a single sink, replacing any earlier one, and gives cookie 1 on every call, where
		/// connection-point Advise gives each connection its own cookie. Unadvise ignores the
		/// cookie, drops the sink and also stops the listener.
		/// </summary>
		public void Advise(object pUnkSink, out int pdwCookie) { _Sink = (IMachineDebugManagerEvents)pUnkSink; pdwCookie = 1; }
		public void Unadvise(int dwCookie) { _Sink = null; _Listener.Stop(); }
		public void EnumConnections(out IEnumConnections ppEnum) { throw new NotImplementedException(); }
	}

	/// <summary>One script host process: the application, its document, and the frames of its current break.</summary>
	internal class RemoteDebugApplication : IRemoteDebugApplication
	{
		private readonly TextReader _Reader;
		private readonly TextWriter _Writer;
		private IApplicationDebugger _Debugger;
		private readonly Dictionary<int, Expression> _Pending = new Dictionary<int, Expression>();
		private int _NextId;
		internal Document Document;

		public RemoteDebugApplication(TcpClient client)
		{
			NetworkStream stream = client.GetStream();
			_Reader = new StreamReader(stream);
			_Writer = new StreamWriter(stream) { AutoFlush = true };
		}

		internal void Send(params object[] fields)
		{
			lock (_Writer)
			{
				try { _Writer.WriteLine(Wire.Encode(fields)); } catch (IOException) { } catch (ObjectDisposedException) { }
			}
		}

		internal void Request(Expression expression, int frame, uint flags, string text)
		{
			int id;
			lock (_Pending) { id = ++_NextId; _Pending[id] = expression; }
			Send("eval", id, frame, flags, text);
		}

		public void Run(IMachineDebugManagerEvents sink, uint cookie)
		{
			try { Serve(sink, cookie); } catch (IOException) { }
		}

		private void Serve(IMachineDebugManagerEvents sink, uint cookie)
		{
			string line = _Reader.ReadLine();
			if (line == null) return;
			string[] hello = Wire.Decode(line);
			Document = new Document(this, hello[1], hello[2]);
			if (sink != null) sink.onAddApplication(this, cookie);
			Send("go");
			while ((line = _Reader.ReadLine()) != null)
			{
				string[] m = Wire.Decode(line);
				if (m[0] == "result")
				{
					Expression done;
					lock (_Pending) { done = _Pending[int.Parse(m[1])]; _Pending.Remove(int.Parse(m[1])); }
					done.Complete(int.Parse(m[2]), m[3]);
				}
				else if (m[0] == "break")
				{
					BREAKREASON reason = (BREAKREASON)int.Parse(m[1]);
					ScriptError error = reason == BREAKREASON.BREAKREASON_ERROR ? new ScriptError(m) : null;
					List<object> frames = new List<object>();
					for (int i = int.Parse(m[2]); i > 0; i--)
					{
						DebugStackFrameDescriptor descriptor = new DebugStackFrameDescriptor();
						descriptor.pdsf = new StackFrame(this, frames.Count, Wire.Decode(_Reader.ReadLine()));
						frames.Add(descriptor);
					}
					IApplicationDebugger debugger = _Debugger;
					if (debugger == null)
						Send("resume", (int)BREAKRESUME_ACTION.BREAKRESUMEACTION_CONTINUE);
					else // the debugger handles the break on a thread of its own, as it would in its own process
						new Thread(() => debugger.onHandleBreakPoint(new ApplicationThread(this, frames), reason, error)) { IsBackground = true }.Start();
				}
			}
			if (sink != null) sink.onRemoveApplication(this, cookie);
		}

		public void ResumeFromBreakPoint(IRemoteDebugApplicationThread prptFocus, BREAKRESUME_ACTION bra, ERRORRESUMEACTION era) { Send("resume", (int)bra); }
		public void CauseBreak() { Send("halt"); }
		public void ConnectDebugger(IApplicationDebugger pad) { _Debugger = pad; }
		public void DisconnectDebugger() { _Debugger = null; Send("disconnect"); }
		public void GetDebugger(out IApplicationDebugger pad) { pad = _Debugger; }
	}

	/// <summary>The script host's thread as it stood at one break.</summary>
	internal class ApplicationThread : IRemoteDebugApplicationThread
	{
		private readonly RemoteDebugApplication _App;
		private readonly List<object> _Frames;

		public ApplicationThread(RemoteDebugApplication app, List<object> frames) { _App = app; _Frames = frames; }

		public void GetApplication(out IRemoteDebugApplication pprda) { pprda = _App; }
		public void EnumStackFrames(out IEnumDebugStackFrames ppedsf) { ppedsf = new Enumerator(_Frames); }
		public void GetDescription(out string pbstrDescription, out string pbstrState) { pbstrDescription = "Script host"; pbstrState = "Break"; }
	}

	/// <summary>One enumerator for the frames, code contexts and property infos that the debugger walks.</summary>
	internal class Enumerator : IEnumDebugStackFrames, IEnumDebugCodeContexts, IEnumDebugPropertyInfo
	{
		private readonly List<object> _Items;
		private int _Position;

		public Enumerator(List<object> items) { _Items = items; }

		private object Next(out uint fetched)
		{
			fetched = _Position < _Items.Count ? 1u : 0u;
			return fetched == 1 ? _Items[_Position++] : null;
		}

		/// <summary>
		/// Hands out at most one item per call, whatever celt asks for, where an IEnum Next fills
		/// up to celt items; the code-context overload does the same, while the property-info
		/// overload honours celt.
		/// </summary>
		public void Next(uint celt, out DebugStackFrameDescriptor prgdsfd, out uint pceltFetched)
		{
			object item = Next(out pceltFetched);
			prgdsfd = item == null ? new DebugStackFrameDescriptor() : (DebugStackFrameDescriptor)item;
		}

		public void Next(uint celt, out IDebugCodeContext pscc, out uint pceltFetched) { pscc = (IDebugCodeContext)Next(out pceltFetched); }

		public void Next(uint celt, DebugPropertyInfo[] pi, out uint pcEltsfetched)
		{
			pcEltsfetched = 0;
			for (uint fetched = 1; pcEltsfetched < celt && pcEltsfetched < pi.Length && fetched == 1; )
			{
				object item = Next(out fetched);
				if (fetched == 1) pi[pcEltsfetched++] = (DebugPropertyInfo)item;
			}
		}

		public void Reset() { _Position = 0; }
		public void GetCount(out uint pcelt) { pcelt = (uint)_Items.Count; }
	}

	internal class StackFrame : IDebugStackFrame, IDebugExpressionContext, IDebugProperty
	{
		private readonly RemoteDebugApplication _App;
		private readonly int _Index;
		private readonly string _Name;
		private readonly uint _Line;
		private readonly List<object> _Variables = new List<object>();

		// fields: "frame", name, line, then name, type, value of each variable
		public StackFrame(RemoteDebugApplication app, int index, string[] fields)
		{
			_App = app;
			_Index = index;
			_Name = fields[1];
			_Line = uint.Parse(fields[2]);
			for (int i = 3; i + 2 < fields.Length; i += 3)
			{
				DebugPropertyInfo info = new DebugPropertyInfo();
				info.ValidFields = DBGPROP_INFO_FLAGS.DBGPROP_INFO_NAME | DBGPROP_INFO_FLAGS.DBGPROP_INFO_TYPE | DBGPROP_INFO_FLAGS.DBGPROP_INFO_VALUE | DBGPROP_INFO_FLAGS.DBGPROP_INFO_FULLNAME | DBGPROP_INFO_FLAGS.DBGPROP_INFO_DEBUGPROP;
				info.Name = info.FullName = fields[i];
				info.Type = fields[i + 1];
				info.Value = fields[i + 2];
				info.DebugProp = new VariableProperty(this, fields[i]);
				_Variables.Add(info);
			}
		}

		public void GetCodeContext(out IDebugCodeContext ppcc) { ppcc = new CodeContext(_App.Document, _Line); }
		public void GetDescriptionString(int fLong, out string pbstrDescription) { pbstrDescription = _Name; }
		public void GetDebugProperty(out IDebugProperty ppDebugProp) { ppDebugProp = this; }

		public void ParseLanguageText(string pstrCode, uint nRadix, string pstrDelimiter, uint dwFlags, out IDebugExpression ppe)
		{
			ppe = new Expression(_App, _Index, dwFlags, pstrCode);
		}

		public void SetValueAsString(string pszValue, uint nRadix) { throw new COMException("A frame has no value", unchecked((int)0x80004001)); }

		public void EnumMembers(DBGPROP_INFO_FLAGS dwFieldSpec, uint nRadix, ref Guid refiid, out IEnumDebugPropertyInfo ppepi)
		{
			ppepi = new Enumerator(_Variables);
		}

		/// <summary>A variable of the frame: setting its value runs "name = value" in the frame's scope.</summary>
		private class VariableProperty : IDebugProperty
		{
			private readonly StackFrame _Frame;
			private readonly string _Name;

			public VariableProperty(StackFrame frame, string name) { _Frame = frame; _Name = name; }

			public void SetValueAsString(string pszValue, uint nRadix)
			{
				Expression assignment = new Expression(_Frame._App, _Frame._Index, 0, _Name + " = " + pszValue);
				assignment.Start(null);
				int hr;
				string text;
				assignment.GetResultAsString(out hr, out text);
				if (hr != 0) throw new COMException(text, hr);
			}

			public void EnumMembers(DBGPROP_INFO_FLAGS dwFieldSpec, uint nRadix, ref Guid refiid, out IEnumDebugPropertyInfo ppepi)
			{
				ppepi = new Enumerator(new List<object>());
			}
		}
	}

	/// <summary>An expression (flag 1: evaluate and return a value) or a statement to run in a frame's scope.</summary>
	internal class Expression : IDebugExpression
	{
		private readonly RemoteDebugApplication _App;
		private readonly int _Frame;
		private readonly uint _Flags;
		private readonly string _Text;
		private readonly ManualResetEvent _Done = new ManualResetEvent(false);
		private IDebugExpressionCallBack _CallBack;
		private int _Result;
		private string _ResultText;

		public Expression(RemoteDebugApplication app, int frame, uint flags, string text) { _App = app; _Frame = frame; _Flags = flags; _Text = text; }

		public void Start(IDebugExpressionCallBack pdecb)
		{
			_CallBack = pdecb;
			_App.Request(this, _Frame, _Flags, _Text);
		}

		internal void Complete(int result, string text)
		{
			_Result = result;
			_ResultText = text;
			_Done.Set();
			if (_CallBack != null) _CallBack.onComplete();
		}

		/// <summary>
		/// Blocks until the script host answers, where IDebugExpression.GetResultAsString returns
		/// E_PENDING while the evaluation is still running.
		/// </summary>
		public void GetResultAsString(out int phrResult, out string pbstrResult)
		{
			_Done.WaitOne();
			phrResult = _Result;
			pbstrResult = _ResultText;
		}
	}

	/// <summary>The script file as the script host runs it; positions are character offsets, lines count from 0.</summary>
	internal class Document : IDebugDocumentText
	{
		private readonly RemoteDebugApplication _App;
		private readonly List<int> _LineStarts = new List<int> { 0 };
		private readonly List<uint> _CodeLines = new List<uint>();
		private readonly string _Text;

		public Document(RemoteDebugApplication app, string fileName, string codeLines)
		{
			_App = app;
			_Text = File.ReadAllText(fileName);
			for (int i = 0; i < _Text.Length; i++)
				if (_Text[i] == '\n') _LineStarts.Add(i + 1);
			foreach (string line in codeLines.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
				_CodeLines.Add(uint.Parse(line));
		}

		internal RemoteDebugApplication App { get { return _App; } }

		/// <summary>The first line at or after the given one that holds a statement, or -1.</summary>
		internal long CodeLineFrom(uint line)
		{
			foreach (uint codeLine in _CodeLines)
				if (codeLine >= line) return codeLine;
			return -1;
		}

		public void GetLineOfPosition(uint cCharacterPosition, out uint pcLineNumber, out uint pcCharacterOffsetInLine)
		{
			int line = _LineStarts.Count - 1;
			while (line > 0 && _LineStarts[line] > cCharacterPosition) line--;
			pcLineNumber = (uint)line;
			pcCharacterOffsetInLine = cCharacterPosition - (uint)_LineStarts[line];
		}

		public void GetPositionOfContext(IDebugDocumentContext psc, out uint pcCharacterPosition, out uint cNumChars)
		{
			uint line = ((DocumentContext)psc).Line;
			pcCharacterPosition = (uint)_LineStarts[(int)line];
			cNumChars = (uint)((line + 1 < _LineStarts.Count ? _LineStarts[(int)line + 1] : _Text.Length) - _LineStarts[(int)line]);
		}

		public void GetContextOfPosition(uint cCharacterPosition, uint cNumChars, out IDebugDocumentContext ppsc)
		{
			uint line, offset;
			GetLineOfPosition(cCharacterPosition, out line, out offset);
			ppsc = new DocumentContext(this, line);
		}
	}

	internal class DocumentContext : IDebugDocumentContext
	{
		private readonly Document _Document;
		internal readonly uint Line;

		public DocumentContext(Document document, uint line) { _Document = document; Line = line; }

		public void GetDocument(out IDebugDocument ppsd) { ppsd = _Document; }

		public void EnumCodeContexts(out IEnumDebugCodeContexts ppescc)
		{
			List<object> contexts = new List<object>();
			long line = _Document.CodeLineFrom(Line);
			if (line >= 0) contexts.Add(new CodeContext(_Document, (uint)line));
			ppescc = new Enumerator(contexts);
		}
	}

	internal class CodeContext : IDebugCodeContext
	{
		private readonly Document _Document;
		private readonly uint _Line;

		public CodeContext(Document document, uint line) { _Document = document; _Line = line; }

		public void GetDocumentContext(out IDebugDocumentContext ppsc) { ppsc = new DocumentContext(_Document, _Line); }
		public void SetBreakPoint(BREAKPOINT_STATE bps) { _Document.App.Send("bp", _Line, (int)bps); }
	}

	/// <summary>A runtime error as the script host reported it: "break", reason, frames, number, description, line, char, line text.</summary>
	internal class ScriptError : IActiveScriptErrorDebug
	{
		private readonly string[] _Fields;

		public ScriptError(string[] fields) { _Fields = fields; }

		public void GetExceptionInfo(System.Runtime.InteropServices.ComTypes.EXCEPINFO[] pexcepinfo)
		{
			pexcepinfo[0].scode = unchecked((int)0x800A0000) | int.Parse(_Fields[3]);
			pexcepinfo[0].bstrSource = "Microsoft VBScript runtime error";
			pexcepinfo[0].bstrDescription = _Fields[4];
		}

		public void GetSourcePosition(out uint pdwSourceContext, out uint pulLineNumber, out int plCharacterPosition)
		{
			// Always 0 here, where the engine reports the source context cookie that its host
			// passed with the script text.
			pdwSourceContext = 0;
			pulLineNumber = uint.Parse(_Fields[5]);
			plCharacterPosition = int.Parse(_Fields[6]);
		}

		public void GetSourceLineText(out string pbstrSourceLine) { pbstrSourceLine = _Fields[7]; }
	}
}
