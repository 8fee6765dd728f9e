/*
 * Turns PowerShell script text into a StatementInfo tree, using the engine's parser through
 * reflection. StatementsFromRunspace parses the text into top-level parse nodes, and
 * GetAllStatements walks them. It adds one StatementInfo per recognised node type and recurses
 * into container nodes, whose child nodes GetRowStatements pulls out by type name. A container's
 * children go into its Statements list, which makes the container their Parent. Node kinds are
 * told apart only by runtime type name, so types not named in the switches are dropped.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation.Runspaces;
using System.Windows.Forms;
using PowerShellDebugger;

namespace PowerShell.Debugger
{
    class StatementParser
    {

        /// <summary>
        /// Matches the exact, case-sensitive type name; any other type yields null, which
        /// GetAllStatements treats as no children.
        /// </summary>
        static object[] GetRowStatements(object statement)
        {
            switch (statement.GetType().Name)
            {
                
                case "FunctionDeclarationNode":
                    return StatementsFromFunctionDeclarationNode(statement);
                case "ForWhileStatementNode":
                    return StatementsFromWhileStatementNode(statement);
                case "ifStatementNode":
                    return StatementsFromifStatementNode(statement);
                case "StatementListNode":
                    return StatementsFromStatementListNode(statement);
                case "foreachStatementNode":
                    return StatementsforeachStatementNode(statement);
                case "DoWhileStatementNode":
                    return StatementsDoWhileStatementNode(statement);
            }
            return null;
        }

        /// <summary>
        /// Body statements come first and the loop condition last, which fixes the order of the
        /// node's children.
        /// </summary>
        private static object[] StatementsDoWhileStatementNode(object statement)
        {
            List<object> list = new List<object>();
            list.AddRange(StatementsFromStatementListNode(ReflectionHelper.GetFieldValue(statement, "body", true)));
            // If reading loopExpression throws NotSupportedException, the condition field is read
            // instead; other exceptions propagate.
            try
            {
                list.Add(ReflectionHelper.GetFieldValue(statement, "loopExpression", true));
            }
            catch (NotSupportedException)
            {
                list.Add(ReflectionHelper.GetFieldValue(statement, "condition", true));
            }

            return list.ToArray();
        }

        /// <summary>
        /// The iterated expression comes first, followed by the body's statements.
        /// </summary>
        private static object[] StatementsforeachStatementNode(object statement)
        {
            List<object> list = new List<object>();
            list.Add(ReflectionHelper.GetFieldValue(statement, "expression", true));
            list.AddRange(StatementsFromStatementListNode(ReflectionHelper.GetFieldValue(statement, "body", true)));
            return list.ToArray();
        }

        private static object[] StatementsFromStatementListNode(object statement)
        {
            return ReflectionHelper.GetFieldValue(statement, "statements", true) as object[];
        }

        private static object[] StatementsFromifStatementNode(object statement)
        {
            return ReflectionHelper.GetFieldValue(statement, "clauses", true) as object[];
        }

        /// <summary>
        /// Same fallback as the do-while case, but here the condition is added before the body.
        /// </summary>
        private static object[] StatementsFromWhileStatementNode(object statement)
        {
            List<object> list = new List<object>();
            try
            {
                list.Add(ReflectionHelper.GetFieldValue(statement, "loopExpression", true));
            }
            catch (NotSupportedException)
            {
                list.Add(ReflectionHelper.GetFieldValue(statement, "condition", true));
            }
            list.AddRange(StatementsFromStatementListNode(ReflectionHelper.GetFieldValue(statement, "body", true)));
            return list.ToArray();
        }

        public static object[] StatementsFromFunctionDeclarationNode(object statement)
        {
            // Statements come from the body's end block; when that is null the function has no
            // children.
            object end = ReflectionHelper.GetFieldValue(statement, "body.end", true);
            if (end != null)
            {
                return ReflectionHelper.GetFieldValue(end, "statements", true) as object[];
            }
            return null;
        }



        /// <summary>
        /// Reads the runspace's engine field, invokes its ParseScriptBlock method, public or not,
        /// with the script text, and returns the statement nodes of the resulting block's end part.
        /// Any exception inside the try is swallowed and null is returned, including a missing
        /// method or a parse failure wrapped by Invoke. A failure reading engine happens before the
        /// try and propagates.
        /// </summary>
        public static object[] StatementsFromRunspace(Runspace runspace, string scriptText)
        {
            object engine = ReflectionHelper.GetFieldValue(runspace, "engine", true);
            try
            {
                var methodInfo = engine.GetType().GetMethod("ParseScriptBlock", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                var scriptBlock = methodInfo.Invoke(engine, new object[] { scriptText }) as System.Management.Automation.ScriptBlock;
                return ReflectionHelper.GetFieldValue(scriptBlock, "end.statements", true) as object[];
            }
            catch
            {

            }
            return null;
        }

        /// <summary>
        /// Appends one StatementInfo to statementInfos for each recognised non-null node, in array
        /// order, and recurses into containers. A null statements array returns at once, before
        /// statementInfos is checked; a null statementInfos with a non-null array throws
        /// ArgumentNullException. Null entries and unlisted type names add nothing.
        /// </summary>
        public static void GetAllStatements(object[] statements, StatementInfoCollection statementInfos)
        {
            if (statements == null)
            {
                return;
            }

            if (statementInfos == null)
            {
                throw new ArgumentNullException("statementInfos");
            }

            for (int i = 0; i < statements.Length; i++)
            {
                object statement = statements[i];
                if (statement != null)
                {
                    switch (statement.GetType().Name)
                    {
                        case "AssignmentStatementNode":
                            statementInfos.Add(StatementInfo.FromParseTreeNode(statement));
                            continue;
                        
                        // A container adds its own entry first, and its children are then gathered
                        // into that entry's Statements, which gives them this entry as Parent and
                        // a Level one higher.
                        case "FunctionDeclarationNode":
                            {
                                StatementInfo nfo = StatementInfo.FromParseTreeNode(statement);
                                statementInfos.Add(nfo);
                                GetAllStatements(GetRowStatements(statement), nfo.Statements);
                            }
                            continue;
                        case "foreachStatementNode":
                            {
                                StatementInfo nfo = StatementInfo.FromParseTreeNode(statement);
                                statementInfos.Add(nfo);
                                GetAllStatements(GetRowStatements(statement), nfo.Statements);
                            }
                            continue;
                        case "MethodCallNode":
                            statementInfos.Add(StatementInfo.FromParseTreeNode(statement));
                            continue;
                        case "PipelineNode":
                            statementInfos.Add(StatementInfo.FromParseTreeNode(statement));
                            continue;
                        case "FlowControlNode":
                            statementInfos.Add(StatementInfo.FromParseTreeNode(statement));
                            continue;
                        case "ForWhileStatementNode":
                            {
                                StatementInfo nfo = StatementInfo.FromParseTreeNode(statement);
                                statementInfos.Add(nfo);
                                GetAllStatements(GetRowStatements(statement), nfo.Statements);
                            }
                            continue;
                        // Clauses go through the same switch, so only clause entries whose type
                        // name is listed add anything.
                        case "ifStatementNode":
                            {
                                StatementInfo nfo = StatementInfo.FromParseTreeNode(statement);
                                statementInfos.Add(nfo);
                                GetAllStatements(GetRowStatements(statement), nfo.Statements);
                            }
                            continue;
                        case "VariableDereferenceNode":
                            statementInfos.Add(StatementInfo.FromParseTreeNode(statement));
                            continue;
                        // A statement list gets no entry of its own: its statements are added to
                        // the current collection at the current level.
                        case "StatementListNode":
                            GetAllStatements(GetRowStatements(statement), statementInfos);
                            continue;

                        case "LiteralStringNode":
                            statementInfos.Add(StatementInfo.FromParseTreeNode(statement));
                            continue;
                            
                        case "ExpressionNode":
                        case "ComparisonExpressionNode":
                            statementInfos.Add(StatementInfo.FromParseTreeNode(statement));
                            continue;
                        case "PropertyReferenceNode":
                            statementInfos.Add(StatementInfo.FromParseTreeNode(statement));
                            continue;
                        // Besides the node's own entry, a second StatementInfo built from the same
                        // do-while node is added as its first child, ahead of the body and
                        // condition entries. The node's line therefore appears both on the
                        // container and one level below it.
                        case "DoWhileStatementNode":
                            {
                                StatementInfo nfo = StatementInfo.FromParseTreeNode(statement);
                                statementInfos.Add(nfo);
                                nfo.Statements.Add(StatementInfo.FromParseTreeNode(statement));
                                GetAllStatements(GetRowStatements(statement), nfo.Statements);
                            }
                            continue;
                    }
                }
            }
        }
    }


}
