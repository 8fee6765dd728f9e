/*
 * Signature shared by WriteToOutPut and WriteErrorLineToOutPut, passing the output as a list of
 * objects.
 */
namespace Debugger.Common
{
    using System.Collections.Generic;

    public delegate void WriteToOutPutEventHandler(object sender, List<object> data);

}
