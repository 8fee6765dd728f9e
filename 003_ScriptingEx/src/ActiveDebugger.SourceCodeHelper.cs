/*
 * Splits script source into lines and records each line's text and starting character offset,
 * where the offsets are positions in the text that Code rebuilds with Environment.NewLine after
 * every line. When asked, it also scans for the first line containing both "option" and "explicit"
 * with no apostrophe before "option". It keeps that line's one-based number as the stop position,
 * and Debugable reports whether one was found.
 */
using System;
using System.Collections;
using System.Text;

namespace Debugger.ScriptingEx
{
    public partial class ActiveDebugger
    {
        internal class SourceCodeHelper
        {
            #region Variables
            private string _Code;
            /// <summary>
            /// One-based line number of the matching statement, or -1 when none was found or the
            /// scan was not requested.
            /// </summary>
            private int nStopPosition = -1;
            #endregion

            public readonly LineInfo[] Lines;
            #region Constructors
            public SourceCodeHelper(string SourceCode, bool bDebugable)
            {
                // Line breaks are normalized to "\n" so that a single split handles the platform's
                // line separator.
                string src = SourceCode.Replace(Environment.NewLine, "\n");

                string[] sra = src.Split('\n');
                if (bDebugable)
                {
                    ArrayList lines = new ArrayList();
                    for (int i = 0; i < sra.GetLength(0); i++)
                    {
                        string lineText = sra[i];
                        lines.Add(lineText);

                        // Once a match is recorded this is false, so only the first matching line
                        // counts.
                        if (!Debugable)
                        {
                            // Case is ignored, and matching is plain substring search, so the
                            // words need not stand alone.
                            lineText = lineText.ToLower();
                            int nOptionStatementPos = lineText.IndexOf("option");
                            int nCommentPos = lineText.IndexOf("'");
                            // An apostrophe earlier on the line marks the text as a VBScript
                            // comment, so such a line is skipped.
                            if (nOptionStatementPos > -1 && nCommentPos > -1 && nCommentPos < nOptionStatementPos)
                            {
                                //it's commented lets do notthing!
                            }
                            else
                            {
                                if (nOptionStatementPos > -1)
                                {
                                    if (lineText.IndexOf("explicit") > -1)
                                    {
                                        nStopPosition = i + 1;
                                    }
                                }
                            }
                        }
                    }
                    sra = (string[])lines.ToArray(typeof(string));
                }
                Lines = new LineInfo[sra.GetLength(0)];
                int nPos = 0;
                // Offsets accumulate each line's length plus the newline length; with "\r\n", the
                // lines "ab" and "c" get offsets 0 and 4.
                for (int i = 0; i < sra.GetLength(0); i++)
                {
                    string code = sra[i];
                    Lines[i] = new LineInfo(code, (uint)nPos);
                    nPos += (code.Length + Environment.NewLine.Length);
                }
            }
            #endregion

            public bool Debugable
            {
                get { return nStopPosition > -1; }
            }

            public int StopStatementPosition
            {
                get { return nStopPosition; }
            }

            #region .Code
            public string Code
            {
                get
                {
                    // Built once on first read and then cached; the last line also gets a trailing
                    // newline.
                    if (_Code == null)
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (LineInfo li in Lines)
                        {
                            sb.Append(li.Text);
                            sb.Append(Environment.NewLine);
                        }
                        _Code = sb.ToString();
                    }
                    return _Code;
                }
            }
            #endregion

            #region class LineInfo
            internal class LineInfo
            {
                public readonly uint Offset;
                public readonly string Text = string.Empty;
                public LineInfo(string text, uint nOffset)
                {
                    Text = text;
                    Offset = nOffset;
                }

                /// <summary>
                /// False for an empty line.
                /// </summary>
                public bool Valid
                {
                    get { return Text.Length > 0; }
                }

                /// <summary>
                /// Counted in characters, with the newline excluded.
                /// </summary>
                public uint Length
                {
                    get { return (uint)Text.Length; }
                }
            }
            #endregion
        }
    }
}
