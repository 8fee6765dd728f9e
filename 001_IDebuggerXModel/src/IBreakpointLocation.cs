/*
 * A breakpoint's read-only line number and an Enabled flag that callers can set.
 */
namespace Debugger.Common
{
    public interface IBreakpointLocation
    {
        int LineNumber
        {
            get;
        }

        bool Enabled
        {
            get;
            set;
        }
    }
}
