/*
 * Has the same members as IBreakPointInfo for a stop caused by an error, with ErrorData in place
 * of Data. It extends ICloneable, so every implementation must also provide Clone.
 */
using System;
using System.Collections.Generic;

namespace Debugger.Common
{
    public interface IErrorInfo : ICloneable
    {
        void Resume();

        IBreakpointLocation Location
        {
            get;
        }

        BreakpointReason BreakpointReason
        {
            get;
        }
        
        IErrorData ErrorData
        {
            get;           
        }

        ICollection<IMember> LocalMembers
        {
            get;
        }

        ICollection<IMember> GlobalMembers
        {
            get;
        }

        ICollection<object> CallStack
        {
            get;
        }

        object Eval(string value);

        bool Execute(string expression);
        
        
    }
}
