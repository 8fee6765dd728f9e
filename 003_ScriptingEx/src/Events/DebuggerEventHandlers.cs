/*
 * Delegate signature for handlers that receive TracerWriteEventArgs from a tracer.
 */
namespace Debugger.ScriptingEx
{
    public delegate void TracerWriteEventHandler(object sender, TracerWriteEventArgs e);
}
