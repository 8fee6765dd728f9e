/*
 * Details of an error: the text of the failing line, the command, the offset within that line, the
 * script line number and the exception message.
 */
namespace Debugger.Common
{
    public interface IErrorData
    {
        string Line
        {
            get;            
        }

        string Command
        {
            get;
        }

        int OffsetInLine
        {
            get;
        }

        int ScriptLineNumber
        {
            get;
        }

        string ExceptionMessage
        {
            get;
        }
    }
}
