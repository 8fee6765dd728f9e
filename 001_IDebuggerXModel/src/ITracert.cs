/*
 * An output sink with normal and error channels, each writing either with or without a line end,
 * plus Clear.
 */
namespace Debugger.Common
{
    public interface ITracert
    {
        void Write(string text);
        void WriteLine(string text);

        void WriteError(string errorText);

        void WriteErrorLine(string errorText);

        void Clear();
    }
}
