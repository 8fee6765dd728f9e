/*
 * Signature of IDebugger.SetMouseCursor, passing the Windows Forms Cursor to use.
 */
namespace Debugger.Common
{
    using System.Windows.Forms;

    public delegate void SetMouseCursorEventHandler(object sender, Cursor cursor);

}
