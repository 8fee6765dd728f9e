/*
 * Builds the child list shown when a variable entry is expanded: the entry in this.value gives the
 * parent object, a new currentListMemberCollection replaces any earlier one, and each child sits
 * one SubLayer deeper while carrying the parent's HashValue.
 */
using System.Management.Automation;

namespace PowerShellDebugger
{
    public partial class ThreadSafeValueRead
    {
        /// <summary>
        /// 取得下一層成員: the elements of an array, else the properties that GetHaveChild counts
        /// </summary>
        private void GetChildMembers()
        {
            ListMember member = this.value as ListMember;
            currentListMemberCollection = new ListMemberCollection(this, member.Owner);
            // With no parent object the new collection stays empty.
            if (member.Owner == null)
            {
                return;
            }
            PSObject psobject = PSObject.AsPSObject(member.Owner);
            // The array test uses the base object, as the PSObject wrapper itself is never an
            // array.
            if (psobject.BaseObject.GetType().IsArray)
            {
                int index = 0;
                foreach (object item in (psobject.BaseObject as System.Array))
                {
                    // Children are labelled by position, so a three-item array gives [0], [1] and
                    // [2].
                    currentListMemberCollection.Add(new ListMember("[" + index++ + "]", item, this, member.SubLayer + 1, member.HashValue));
                }
                return;
            }
            foreach (PSMemberInfo psMemberInfo in psobject.Members)
            {
                switch (psMemberInfo.MemberType)
                {
                    case PSMemberTypes.AliasProperty:
                    case PSMemberTypes.CodeProperty:
                    case PSMemberTypes.Property:
                    case PSMemberTypes.NoteProperty:
                    case PSMemberTypes.ScriptProperty:
                    case PSMemberTypes.Properties:
                        currentListMemberCollection.Add(new ListMember(psMemberInfo.Name, ReadMemberValue(psMemberInfo), this, member.SubLayer + 1, member.HashValue));
                        break;
                }
            }
        }
    }
}
