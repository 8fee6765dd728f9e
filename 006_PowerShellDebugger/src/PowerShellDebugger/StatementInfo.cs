/*
 * Builds and queries a tree of parsed script statements, each holding a line, a node type name and
 * a method-call flag. A statement's children sit in a StatementInfoCollection it owns, and adding
 * an item that has no parent makes the owner its Parent, so Level can count depth through Parent
 * links. FromParseTreeNode makes an entry from a parser node by reading its token through
 * reflection.
 */
using System;
using System.Collections.Generic;
using PowerShellDebugger;

namespace PowerShell.Debugger
{
    public class StatementInfoCollection : ICollection<StatementInfo>
    {
        List<StatementInfo> items = new List<StatementInfo>();

        StatementInfo owner;
        public StatementInfoCollection(StatementInfo owner)
        {
            this.owner = owner;
        }
        public int Count => items.Count;

        public bool IsReadOnly => false;

        public void Add(StatementInfo item)
        {
            // An item that already has a parent keeps it, so listing it in a second collection
            // does not move it.
            if (owner != null && item.Parent == null)
            {
                item.Parent = owner;
            }
            items.Add(item);
        }

        public void AddRange(IEnumerable<StatementInfo> collection)
        {
            foreach (var item in collection)
            {
                if (owner != null && item.Parent == null)
                {
                    item.Parent = owner;
                }
            }
            // The collection is enumerated twice, once above to set parents and once here, so it
            // must yield the same items both times.
            items.AddRange(collection);
        }

        public void Clear()
        {
            items.Clear();
        }

        public bool Contains(StatementInfo item)
        {
            return items.Contains(item);
        }

        public void CopyTo(StatementInfo[] array, int arrayIndex)
        {
            items.CopyTo(array, arrayIndex);
        }

        public IEnumerator<StatementInfo> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public bool Remove(StatementInfo item)
        {
            // Parent is cleared before removal, even when the item is not in this list and Remove
            // returns false.
            item.Parent = null;
            return items.Remove(item);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }
        public override string ToString()
        {
            return base.ToString() + " count " + items.Count;
        }

        public StatementInfo GetFirstOnTheLine(int lineNumber)
        {
            foreach (var item in GetFlattened())
            {
                if (item.LineNumber == lineNumber)
                {                   
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks only at direct items: with A, B, C, passing B returns C, while passing C or an
        /// item not in this list returns null.
        /// </summary>
        public StatementInfo GetNextStatementInfo(StatementInfo statementInfo)
        {
            int idx = items.IndexOf(statementInfo);
            if (idx >= 0 && idx + 1 < items.Count)
            {
                return items[idx + 1];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Gathers every descendant into one list, each parent before its children, keeping the
        /// same objects. The copy has the same owner, so Add makes that owner the Parent of any
        /// copied item that had none.
        /// </summary>
        public StatementInfoCollection GetFlattened()
        {
            StatementInfoCollection retVal = new StatementInfoCollection(owner);

            foreach (var item in items)
            {
                retVal.Add(item);
                if (item.Statements != null)
                {
                    retVal.AddRange(item.Statements.GetFlattened());
                }
            }

            return retVal;
        }
    }

    public class StatementInfo
    {
        StatementInfoCollection statements;
        string statementType = String.Empty;
        int lineNumber;
        bool isMethodCall = false;
        StatementInfo parent;


        public StatementInfo(int line, bool isMethodCall, string statementType)
        {
            this.lineNumber = line;
            this.isMethodCall = isMethodCall;
            this.statementType = statementType;
        }

        public StatementInfoCollection Statements
        {
            get
            {
               
                // Created on first access with this statement as owner, so the getter never
                // returns null and children added through it get this as Parent.
                if (statements == null)
                {
                    statements = new StatementInfoCollection(this);
                }
                return statements;
            }
        }

        public int LineNumber
        {
            get
            {
                // One less than the constructor's line; ToString shows the stored value.
                return this.lineNumber - 1;
            }
        }

        public bool IsMethodCall
        {
            get
            {
                return this.isMethodCall;
            }
        }

        public StatementInfo Parent
        {
            get => parent;
            set
            {
                if (value != null && parent == null)
                {
                    parent = value;
                }
                else
                {
                    parent = value;
                }
            }
        }

        /// <summary>
        /// A root is 0, its child 1 and a grandchild 2, found by recursing up Parent links.
        /// </summary>
        public int Level
        {
            get
            {
                if (Parent != null)
                {
                    return Parent.Level + 1;
                }
                else
                {
                    return 0;
                }
            }
        }
        public string StatementType => statementType;

    
        public override string ToString()
        {
            return lineNumber.ToString() + " -> " + statementType;
        }

        /// <summary>
        /// Reads NodeToken.LineNumber by reflection for every node, and only a MethodCallNode is
        /// flagged as a method call. For those, FullText is read unless the node's assembly name
        /// starts with the listed prefix, where TokenText is read; any exception there falls back
        /// to TokenText.
        /// </summary>
        public static StatementInfo FromParseTreeNode(object parseTreeNode)
        {
            int lineNumber = (int)ReflectionHelper.GetFieldValue(parseTreeNode, "NodeToken.LineNumber", true);
            if (parseTreeNode.GetType().Name == "MethodCallNode")
            {
                try
                {
                    if (!parseTreeNode.GetType().Assembly.FullName.StartsWith("System.Management.Automation, Version=1.0.0.0"))
                    {
                        string methodName = (string)ReflectionHelper.GetFieldValue(parseTreeNode, "NodeToken.FullText", true);

                        return new StatementInfo(lineNumber, true, parseTreeNode.GetType().Name);
                    }
                    else
                    {
                        string methodName = (string)ReflectionHelper.GetFieldValue(parseTreeNode, "NodeToken.TokenText", true);
                        return new StatementInfo(lineNumber, true, parseTreeNode.GetType().Name);
                    }
                }
                catch
                {
                    string methodName = (string)ReflectionHelper.GetFieldValue(parseTreeNode, "NodeToken.TokenText", true);
                    return new StatementInfo(lineNumber, true, parseTreeNode.GetType().Name);
                }
            }
            return new StatementInfo(lineNumber, false, parseTreeNode.GetType().Name);
        }
    }
}
