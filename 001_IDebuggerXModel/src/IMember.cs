/*
 * One inspectable member: its name, its value as text, and child members for nested values, tested
 * first with HaveChildren.
 */
using System.Collections.Generic;

namespace Debugger.Common
{
    public interface IMember
    {
        bool HaveChildren();

        string MemberName { get; }

        string ValueToString();

        ICollection<IMember> ChildMembers();
        
    }
}
