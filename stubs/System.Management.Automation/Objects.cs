// STAND-IN for Windows PowerShell's object model (PSObject, ErrorRecord, the exceptions, the parse tree that
// StatementParser reads by reflection): only what the project calls. Objects that come from the engine
// (stubs/PowerShellEngine) carry their text and first-level properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace System.Management.Automation
{
    [Flags]
    public enum PSMemberTypes
    {
        AliasProperty = 1, CodeProperty = 2, Property = 4, NoteProperty = 8, ScriptProperty = 16,
        Properties = AliasProperty | CodeProperty | Property | NoteProperty | ScriptProperty
    }

    public class PSMemberInfo
    {
        private readonly Func<object> _value;

        internal PSMemberInfo(string name, PSMemberTypes memberType, Func<object> value)
        {
            Name = name;
            MemberType = memberType;
            _value = value;
        }

        public string Name { get; private set; }
        public PSMemberTypes MemberType { get; private set; }
        /// <summary>
        /// Read-only here; PowerShell's PSMemberInfo.Value can also be set.
        /// </summary>
        public object Value { get { return _value(); } }
    }

    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSMemberInfo
    {
        private readonly List<T> _members;

        internal PSMemberInfoCollection(List<T> members) { _members = members; }

        public T this[string name] { get { return _members.Find(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)); } }
        public IEnumerator<T> GetEnumerator() { return _members.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return _members.GetEnumerator(); }
    }

    [Serializable]
    public class PSObject
    {
        private readonly object _baseObject;
        private readonly string _text;
        // members stay in the process that read them: a copy (another AppDomain) keeps the text
        [NonSerialized] private List<PSMemberInfo> _members;

        /// <summary>
        /// A null obj is accepted here, and BaseObject then gives the PSObject itself; PowerShell's
        /// constructor throws ArgumentNullException for null.
        /// </summary>
        public PSObject(object obj) { _baseObject = obj; }

        /// <summary>An engine object: its text and properties.</summary>
        internal PSObject(string text, List<PSMemberInfo> members)
        {
            _text = text;
            _members = members;
        }

        public object BaseObject { get { return _baseObject ?? this; } }
        public object ImmediateBaseObject { get { return BaseObject; } }

        /// <summary>
        /// Lists only public non-indexed instance properties, each typed Property and read on first
        /// use; PowerShell's Members also holds methods and the extended members.
        /// </summary>
        public PSMemberInfoCollection<PSMemberInfo> Members
        {
            get
            {
                if (_members == null)
                {
                    _members = new List<PSMemberInfo>();
                    if (_baseObject != null)
                    foreach (PropertyInfo property in _baseObject.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        PropertyInfo p = property;
                        if (p.GetIndexParameters().Length == 0)
                            _members.Add(new PSMemberInfo(p.Name, PSMemberTypes.Property, () => p.GetValue(_baseObject, null)));
                    }
                }
                return new PSMemberInfoCollection<PSMemberInfo>(_members);
            }
        }

        public static PSObject AsPSObject(object obj)
        {
            if (obj == null) throw new ArgumentNullException("obj");
            return obj as PSObject ?? new PSObject(obj);
        }

        public override string ToString()
        {
            return _baseObject == null ? _text : _baseObject is object[] ? string.Join(" ", (object[])_baseObject) : _baseObject.ToString();
        }
    }

    /// <summary>
    /// Only NotSpecified is defined here; PowerShell's ErrorCategory has many more values.
    /// </summary>
    public enum ErrorCategory { NotSpecified }

    public class ErrorDetails
    {
        public ErrorDetails(string message) { Message = message; }
        public string Message { get; private set; }
        public override string ToString() { return Message; }
    }

    public class CommandInfo
    {
        internal CommandInfo(string name) { Name = name; }
        public string Name { get; private set; }
        public override string ToString() { return Name; }
    }

    public class InvocationInfo
    {
        internal InvocationInfo(int line, int offset, string text, string command)
        {
            ScriptLineNumber = line;
            OffsetInLine = offset;
            Line = text;
            MyCommand = string.IsNullOrEmpty(command) ? null : new CommandInfo(command);
        }
        public int ScriptLineNumber { get; private set; }
        public int OffsetInLine { get; private set; }
        public string Line { get; private set; }
        public CommandInfo MyCommand { get; private set; }
    }

    public class ErrorRecord
    {
        /// <summary>
        /// Only the exception is kept: the error id, category and target object are ignored,
        /// whereas PowerShell's ErrorRecord keeps them as FullyQualifiedErrorId, CategoryInfo and
        /// TargetObject.
        /// </summary>
        public ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
        public ErrorDetails ErrorDetails { get; set; }
        public InvocationInfo InvocationInfo { get; internal set; }

        public override string ToString()
        {
            return ErrorDetails != null && !string.IsNullOrEmpty(ErrorDetails.Message) ? ErrorDetails.Message : Exception != null ? Exception.Message : base.ToString();
        }
    }

    public class RuntimeException : Exception
    {
        private ErrorRecord _errorRecord;

        public RuntimeException(string message) : base(message) { }

        public virtual ErrorRecord ErrorRecord
        {
            get { return _errorRecord ?? (_errorRecord = new ErrorRecord(this, GetType().Name, ErrorCategory.NotSpecified, null)); }
            internal set { _errorRecord = value; }
        }
    }

    public class ParseException : RuntimeException
    {
        public ParseException(string message) : base(message) { }
    }

    public class CommandNotFoundException : RuntimeException
    {
        public CommandNotFoundException(string message) : base(message) { }
    }

    /// <summary>A parsed script, in the shape StatementParser reads: its "end" block holds the statements.</summary>
    public class ScriptBlock
    {
        internal ParseTreeNode end = new StatementListNode();
    }

    /// <summary>A statement of a parsed script, with the fields StatementParser follows.</summary>
    internal class ParseTreeNode
    {
        public Token NodeToken;
        public object[] statements = new object[0];
        public object[] clauses = new object[0];
        public object body;
        public object condition;
        public object expression;

        internal static object[] Append(object[] items, object item)
        {
            object[] result = new object[items.Length + 1];
            items.CopyTo(result, 0);
            result[items.Length] = item;
            return result;
        }

        /// <summary>Hangs a child statement under the field its record names.</summary>
        internal void Add(string field, ParseTreeNode child)
        {
            switch (field)
            {
                case "statements": statements = Append(statements, child); break;
                case "clauses": clauses = Append(clauses, child); break;
                case "condition": condition = child; break;
                case "expression": expression = child; break;
                case "body":
                    if (this is FunctionDeclarationNode)
                    {
                        FunctionBody functionBody = (FunctionBody)(body ?? (body = new FunctionBody()));
                        functionBody.end.statements = Append(functionBody.end.statements, child);
                    }
                    else body = child;
                    break;
            }
        }
    }

    internal class Token
    {
        public int LineNumber;
    }

    internal class FunctionBody { public ParseTreeNode end = new StatementListNode(); }
    internal class AssignmentStatementNode : ParseTreeNode { }
    internal class PipelineNode : ParseTreeNode { }
    internal class FunctionDeclarationNode : ParseTreeNode { }
    internal class ifStatementNode : ParseTreeNode { }
    internal class foreachStatementNode : ParseTreeNode { }
    internal class ForWhileStatementNode : ParseTreeNode { }
    internal class DoWhileStatementNode : ParseTreeNode { }
    internal class FlowControlNode : ParseTreeNode { }
    internal class StatementListNode : ParseTreeNode { }
}
