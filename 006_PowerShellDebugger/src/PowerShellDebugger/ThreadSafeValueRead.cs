/*
 * Lets other threads read values from a script thread that is stopped at a breakpoint. The stopped
 * thread calls FireBreakpointHitAndWait, which runs the handler and then waits in a loop on a
 * resume event plus three request events. ValueToString, ChildMembers and HaveChild each set one
 * request event, block until the stopped thread has done the work in ExecuteMethod, and return the
 * result it left in a shared field. Outside that wait, the same three calls do the work on the
 * caller's own thread. ListMember wraps one value and caches the results of these calls, and
 * ListMemberCollection holds such members with lookups by name that ignore case.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Globalization;
using PowerShell.Debugger;
using Debugger.Common;
using System.Threading;
using System.Runtime.Remoting.Lifetime;
using System.Xml.Serialization;
using System.Collections;
using System.Reflection;

namespace PowerShellDebugger
{
    #region ThreadSafeValueRead
    [Serializable]
    public partial class ThreadSafeValueRead : IDisposable
    {
        /// <summary>
        /// True only while the stopped thread is in its wait loop; it decides whether a request is
        /// done directly or handed to that thread. It is read and written under locker.
        /// </summary>
        private bool InWait = false;
        private BreakpointInfo breakpointInfo;
        /// <summary>
        /// Each request holds this lock for its whole round trip, so only one request at a time
        /// uses value and the result fields.
        /// </summary>
        private object locker = new object();
        /// <summary>
        /// Request events in a fixed order: 0 for the string, 1 for child members, 2 for has-child.
        /// The index matches ExecuteMethod's cases and is one less than the event's place in the
        /// wait array.
        /// </summary>
        private List<AutoResetEvent> signalEvents = new List<AutoResetEvent>();
        /// <summary>
        /// Input of the current request: the raw object for ValueToString, or a ListMember for
        /// ChildMembers and HaveChild.
        /// </summary>
        private object value;
        /// <summary>
        /// Set by the stopped thread when a request's result is ready; the requester waits on it.
        /// </summary>
        private AutoResetEvent WaitEvent = new AutoResetEvent(false);
        /// <summary>
        /// A new event is made for each stop. Resume sets it to end the wait loop.
        /// </summary>
        private AutoResetEvent resumeEvent;
        /// <summary>
        /// Result fields, written by whichever thread does the work and read by the requester after
        /// WaitEvent.
        /// </summary>
        private string valueToString;
        private ListMemberCollection currentListMemberCollection;
        private bool currentHaveChild;

        /// <summary>
        /// Ends the wait loop. It needs the resume event that FireBreakpointHitAndWait creates, so
        /// call it only after that method has started. If it is set while the handler is still
        /// running, the loop sees it on its first wait and returns at once.
        /// </summary>
        public void Resume()
        {
            resumeEvent.Set();
        }
        /// <summary>
        /// 執行緒安全的值讀取
        /// </summary>
        public ThreadSafeValueRead()
        {
            signalEvents.Add(new AutoResetEvent(false));
            signalEvents.Add(new AutoResetEvent(false));
            signalEvents.Add(new AutoResetEvent(false));
        }

        /// <summary>
        /// The handler is invoked with sender followed by the EventArgs items as its parameters, so
        /// EventArgs must match the rest of the delegate's signature.
        /// </summary>
        public void FireBreakpointHitAndWait(Delegate eventHandler, object sender, BreakpointInfo breakpointInfo, object[] EventArgs)
        {
            this.breakpointInfo = breakpointInfo;

            // Slot 0 is the new resume event and slots 1 to 3 are the request events, so a WaitAny
            // index k means request k - 1.
            WaitHandle[] waitHandle = new WaitHandle[signalEvents.Count + 1];
            resumeEvent = new AutoResetEvent(false);
            waitHandle[0] = resumeEvent;
            for (int i = 0; i < signalEvents.Count; i++)
            {
                waitHandle[i + 1] = signalEvents[i];
            }

            int handleNumber = 0;

            List<object> invokeParameterList = new List<object>();
            invokeParameterList.Add(sender);
            invokeParameterList.AddRange(EventArgs);

            // a handler that runs on this thread reads values itself; once it has returned, this thread serves the reads
            eventHandler.DynamicInvoke(invokeParameterList.ToArray());
            lock (locker)
            {
                InWait = true;
            }
            try
            {
                // Waits up to 10 ms at a time. A timeout returns WaitHandle.WaitTimeout, which is
                // larger than the array length and is skipped. Example: index 2 runs
                // ExecuteMethod(1), the child-member request; index 0 is resume and ends the loop.
                while ((handleNumber = WaitHandle.WaitAny(waitHandle, 10, true)) != 0)
                {
                    System.Threading.Thread.Sleep(1);

                    if ((handleNumber) <= waitHandle.Length)
                    {
                        handleNumber--;
                        ExecuteMethod(handleNumber);
                    }
                }
            }
            finally
            {
                // InWait is cleared even when a request throws, so later reads run on the caller's
                // thread again.
                lock (locker)
                {
                    InWait = false;
                }
            }
        }

        /// <summary>
        /// 值轉字符
        /// </summary>
        public string ValueToString(object value)
        {
            // While the script is stopped, stores the value, wakes the stopped thread with request
            // 0 and waits for WaitEvent, then returns the string left in valueToString. Otherwise
            // it converts on this thread.
            lock (locker)
            {
                if (!InWait)
                {
                    this.value = value;
                    return SetToString();
                }
                else
                {
                    this.value = value;
                    signalEvents[0].Set();
                    WaitEvent.WaitOne();
                    WaitEvent.Reset();
                    return valueToString;
                }
            }
        }

        /// <summary>
        /// 根據FUNCDESC取得成員名稱
        /// </summary>
        internal static string GetNameFromFuncDesc(System.Runtime.InteropServices.ComTypes.ITypeInfo typeinfo, System.Runtime.InteropServices.ComTypes.FUNCDESC funcdesc)
        {
            string name;
            string unused1;
            string unused2;
            int unused3;
            // GetDocumentation also returns the doc string, help context and help file; they are
            // discarded and only the name is returned.
            typeinfo.GetDocumentation(funcdesc.memid, out name, out unused1, out unused3, out unused2);
            return name;
        }

        /// <summary>
        /// Only for runtime COM wrappers, reads each property through the object's type
        /// information; any other object gives an empty list. Functions are skipped, and a property
        /// whose read throws is left out. Each member gets sub-layer 1 and the owning object's hash
        /// code.
        /// </summary>
        private ListMemberCollection GetComMembers(object value)
        {
            ListMemberCollection list = new ListMemberCollection(this,value);

            // __ComObject is the runtime's type name for a COM object that has no managed type of
            // its own.
            if (value.GetType().Name == "__ComObject")
            {
                #region COM
                //尋找動態物件成員
                global::System.Runtime.InteropServices.ComTypes.ITypeInfo typeinfo;
                // A result of zero is S_OK. The call asks for type info index 0 with locale 0.
                if ((value as IDispatch).GetTypeInfo(0, 0, out typeinfo) == 0 && typeinfo != null)
                {
                    System.IntPtr typeAttrPtr;
                    // The native TYPEATTR is released with ReleaseTypeAttr after the loop.
                    typeinfo.GetTypeAttr(out typeAttrPtr);
                    if (!IntPtr.Zero.Equals(typeAttrPtr))
                    {
                        // Copies the native TYPEATTR into a managed struct so cFuncs can be read.
                        System.Runtime.InteropServices.ComTypes.TYPEATTR typeAttr = (System.Runtime.InteropServices.ComTypes.TYPEATTR)System.Runtime.InteropServices.Marshal.PtrToStructure(typeAttrPtr, typeof(System.Runtime.InteropServices.ComTypes.TYPEATTR));
                        for (int i = FindFirstUserMethod(typeAttr); i < typeAttr.cFuncs; i++)
                        {
                            System.Runtime.InteropServices.ComTypes.FUNCDESC funcdesc = GetFuncDesc(typeinfo, i);
                            string name = GetNameFromFuncDesc(typeinfo, funcdesc);
                            switch (funcdesc.invkind)
                            {
                                default:
                                    continue;
                                case System.Runtime.InteropServices.ComTypes.INVOKEKIND.INVOKE_FUNC:
                                    continue;
                                case System.Runtime.InteropServices.ComTypes.INVOKEKIND.INVOKE_PROPERTYGET:
                                case System.Runtime.InteropServices.ComTypes.INVOKEKIND.INVOKE_PROPERTYPUTREF:
                                    Type type = value.GetType();

                                    try
                                    {
                                        // Late-bound read by name, ignoring case, with invariant
                                        // culture for any conversions.
                                        object propValue =
                                            type.InvokeMember(name,
                                            BindingFlags.IgnoreCase | BindingFlags.GetProperty,
                                            null,
                                            value,
                                            null,
                                            CultureInfo.InvariantCulture);
                                        list.Add(new ListMember(name, propValue, this, 1, value.GetHashCode()));
                                    }
                                    catch
                                    {
                                    }
                                    break;
                            }
                        }
                        typeinfo.ReleaseTypeAttr(typeAttrPtr);
                    }
                }
                #endregion

            }

            return list;
        }

        /// <summary>
        /// Computes valueToString from value. Null gives "null"; a MarshalByRefObject, or a
        /// PSObject wrapping one, gives an empty string without calling ToString; anything else
        /// gives ToString(). If ToString throws, the exception's message becomes the text.
        /// </summary>
        private string SetToString()
        {
            if (this.value != null)
            {
                try
                {
                    if (this.value is System.MarshalByRefObject)//不為空,則試圖返回此實例的字符
                    {
                        valueToString = "";
                    }
                    else if (this.value is PSObject && (this.value as PSObject).ImmediateBaseObject is System.MarshalByRefObject)
                    {
                        valueToString = "";
                    }
                    else
                    {
                        valueToString = this.value.ToString();
                    }
                }
                catch (Exception ex)
                {
                    valueToString = ex.Message;
                }
            }
            else
            {
                this.valueToString = "null";
            }
            return valueToString;
        }
        /// <summary>
        /// Copies the FUNCDESC into a managed struct and releases the native one before returning.
        /// </summary>
        private System.Runtime.InteropServices.ComTypes.FUNCDESC GetFuncDesc(System.Runtime.InteropServices.ComTypes.ITypeInfo typeinfo, int index)
        {
            System.IntPtr funcDescPtr;
            typeinfo.GetFuncDesc(index, out funcDescPtr);
            System.Runtime.InteropServices.ComTypes.FUNCDESC funcDesc = (System.Runtime.InteropServices.ComTypes.FUNCDESC)System.Runtime.InteropServices.Marshal.PtrToStructure(funcDescPtr, typeof(System.Runtime.InteropServices.ComTypes.FUNCDESC));
            typeinfo.ReleaseFuncDesc(funcDescPtr);
            return funcDesc;
        }

        /// <summary>
        /// Starts at index 7 when the interface has at least 7 functions, otherwise at 0. Example:
        /// cFuncs 12 scans 7 to 11, and cFuncs 5 scans 0 to 4.
        /// </summary>
        private int FindFirstUserMethod(System.Runtime.InteropServices.ComTypes.TYPEATTR typeAttr)
        {
            int firstUserMethod = 0;
            if (typeAttr.cFuncs >= 7)
            {
                firstUserMethod = 7;
            }
            return firstUserMethod;
        }

        /// <summary>
        /// Uses the same hand-off as ValueToString, with request 1. GetChildMembers leaves its
        /// result in currentListMemberCollection, and that field is returned.
        /// </summary>
        public ListMemberCollection ChildMembers(object value)
        {
            lock (locker)
            {
                if (!InWait)
                {
                    this.value = value;
                    GetChildMembers();
                    return currentListMemberCollection;
                }
                else
                {
                    this.value = value;
                    signalEvents[1].Set();
                    WaitEvent.WaitOne();
                    WaitEvent.Reset();
                    return currentListMemberCollection;
                }
            }
        }

        private void ResultCallback(IAsyncResult ar) { }

        private delegate object WorkDelegate(PSMemberInfo arg);

        /// <summary>
        /// A property that throws when read gives a HiddenException wrapping the error, instead of
        /// passing the exception on.
        /// </summary>
        private object ReadMemberValue(PSMemberInfo memberInfo)
        {
            try
            {
                return memberInfo.Value;
            }
            catch (System.Exception exception)
            {
                return (new HiddenException(exception));
            }
        }


        /// <summary>
        /// 是否有下一層成員
        /// </summary>
        public bool HaveChild(object value)
        {
            // Uses request 2. The value must be a ListMember, because GetHaveChild reads its
            // Owner.
            lock (locker)
            {
                if (!InWait)
                {
                    this.value = value;
                    GetHaveChild();
                    return currentHaveChild;
                }
                else
                {
                    this.value = value;
                    signalEvents[2].Set();
                    WaitEvent.WaitOne();
                    WaitEvent.Reset();
                    return currentHaveChild;
                }
            }
        }

        /// <summary>
        /// Answers from the member's Owner. No owner gives false; an array gives true only if it
        /// has elements; any other object gives true as soon as one property-kind member is found,
        /// so methods alone give false. Example: an empty int[] gives false.
        /// </summary>
        private void GetHaveChild()
        {
            currentHaveChild = false;
            PSObject psobject = null;
            if ((this.value as ListMember).Owner != null)
            {
                psobject = PSObject.AsPSObject((this.value as ListMember).Owner);
            }
            if (psobject != null)
            {
                if (psobject.BaseObject.GetType().IsArray)
                {
                    currentHaveChild = (psobject.BaseObject as Array).Length > 0;
                    return;
                }
                else
                {
                    PSMemberInfoCollection<PSMemberInfo> PSObjectMembers = null;
                    // Errors while reading or enumerating the members leave the answer false.
                    try
                    {
                        PSObjectMembers = psobject.Members;
                    }
                    catch
                    {
                    }
                    if (PSObjectMembers != null)
                    {
                        try
                        {
                            foreach (PSMemberInfo psMemberInfo in PSObjectMembers)
                            {
                                switch (psMemberInfo.MemberType)
                                {
                                    case PSMemberTypes.AliasProperty:
                                    case PSMemberTypes.CodeProperty:
                                    case PSMemberTypes.Property:
                                    case PSMemberTypes.NoteProperty:
                                    case PSMemberTypes.ScriptProperty:
                                    case PSMemberTypes.Properties:
                                        currentHaveChild = true;
                                        return;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 執行方法
        /// </summary>
        private void ExecuteMethod(int methodNumber)
        {
            // Runs request 0, 1 or 2 on the stopped thread. The finally sets WaitEvent even if the
            // work throws, so the requester is released, and the exception then leaves the wait
            // loop.
            try
            {
                switch (methodNumber)
                {
                    case 0:
                        signalEvents[methodNumber].Reset();
                        if (value != null)
                        {
                            SetToString();
                        }
                        else
                        {
                            SetToString();
                        }
                        break;
                    case 1:
                        signalEvents[methodNumber].Reset();
                        if (value != null)
                        {
                            GetChildMembers();
                        }
                        else
                        {
                            GetChildMembers();
                        }
                        break;
                    case 2:
                        signalEvents[methodNumber].Reset();
                        if (value != null)
                        {
                            GetHaveChild();
                        }
                        else
                        {
                            GetHaveChild();
                        }
                        break;
                }
            }
            finally
            {
                WaitEvent.Set();
            }
        }
        #region 釋放資源
        /// <summary>
        /// Closes every event. No request or wait may be in progress, and the object cannot serve
        /// requests afterwards.
        /// </summary>
        public void Dispose()
        {
            if (resumeEvent != null)
            {
                resumeEvent.Close();
            }
            resumeEvent = null;
            WaitEvent.Close();
            foreach (AutoResetEvent autoResetEvent in signalEvents)
            {
                autoResetEvent.Close();
            }
            signalEvents.Clear();
        }
        #endregion
        #region Interop

        /// <summary>
        /// IUnknown-based COM import of IDispatch, so the methods must stay in this vtable order.
        /// PreserveSig returns HRESULTs as int instead of throwing. Casting a COM object to this
        /// interface queries the object for it.
        /// </summary>
        [global::System.Runtime.InteropServices.ComImport()]
        [global::System.Runtime.InteropServices.Guid("00020400-0000-0000-c000-000000000046")]
        [global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IDispatch
        {
            [global::System.Runtime.InteropServices.PreserveSig]
            int GetTypeInfoCount(out int info);

            [global::System.Runtime.InteropServices.PreserveSig]
            int GetTypeInfo([global::System.Runtime.InteropServices.In()] int iTInfo,
                            [global::System.Runtime.InteropServices.In()] int lcid,
                            [global::System.Runtime.InteropServices.Out()] out global::System.Runtime.InteropServices.ComTypes.ITypeInfo ppTInfo);

            [global::System.Runtime.InteropServices.PreserveSig]
            int GetIDsOfNames([global::System.Runtime.InteropServices.In()] ref global::System.Guid iid_null,
                             [global::System.Runtime.InteropServices.In()] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string[] rgszNames,
                             [global::System.Runtime.InteropServices.In()] int cNames,
                             [global::System.Runtime.InteropServices.In()] int lcid,
                             [global::System.Runtime.InteropServices.Out()] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 2)] int[] rgDispId);

            [global::System.Runtime.InteropServices.PreserveSig]
            int Invoke([global::System.Runtime.InteropServices.In()] int dispIdMember,
                       [global::System.Runtime.InteropServices.In()] ref global::System.Guid iid_null,
                       [global::System.Runtime.InteropServices.In()] int lcid,
                       [global::System.Runtime.InteropServices.In()] int wFlags,
                       [global::System.Runtime.InteropServices.In()] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPArray)] global::System.Runtime.InteropServices.ComTypes.DISPPARAMS[] pDispParams,
                       [global::System.Runtime.InteropServices.Out()] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Struct)] out object pVarResult,
                       ref global::System.Runtime.InteropServices.ComTypes.EXCEPINFO pExcepInfo,
                       [global::System.Runtime.InteropServices.Out()] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPArray, SizeConst = 1, SizeParamIndex = 0)] int[] puArgErr);
        }
        #endregion
    }
    #endregion

    #region ListMember
    /// <summary>
    /// Both serializable and a MarshalByRefObject; owner is NonSerialized, so a serialized copy
    /// carries the name and cached text but not the value.
    /// </summary>
    [Serializable]
    public class ListMember : System.MarshalByRefObject,IDisposable,IMember, ISponsor  
    {
        private bool expanded;
        /// <summary>
        /// Cached child list. Once it is set, HaveChildren returns true without asking again.
        /// </summary>
        internal ListMemberCollection childMembers;
        private int hashValue;
        /// <summary>
        /// Null until first asked, then holds the cached answer.
        /// </summary>
        private bool? haveChildren = null;
        private string memberName;
        /// <summary>
        /// The value this member stands for. ValueToString sends it to the reader directly, while
        /// child queries send the whole member.
        /// </summary>
        [NonSerialized]
        private object owner;
        private int subLayer;
        private string valueToString;
        
        private ThreadSafeValueRead threadSafeValueRead;
        public ThreadSafeValueRead ThreadSafeValueRead
        {
            get { return threadSafeValueRead; }
        }

        /// <summary>
        /// hashValue is supplied by the caller; GetComMembers passes the owning object's
        /// GetHashCode.
        /// </summary>
        internal ListMember(string memberName, object owner, ThreadSafeValueRead threadSafeValueRead, int subLayer, int hashValue)
        {
            this.memberName = memberName;
            this.owner = owner;
            this.threadSafeValueRead = threadSafeValueRead;
            this.subLayer = subLayer;
            this.hashValue = hashValue;
        }

        /// <summary>
        /// Returns true whenever ChildMembers has already loaded a list, even an empty one.
        /// Otherwise it asks the reader once with this member and caches the answer, or caches
        /// false when there is no reader.
        /// </summary>
        public bool HaveChildren()
        {

            if (haveChildren == null)
            { 

              if (childMembers!=null)
              {
                return true;
              }
              else
              {
                    if (threadSafeValueRead != null)
                    {
                        haveChildren = threadSafeValueRead.HaveChild(this);
                    }
                    else
                    {
                        haveChildren = false;
                    }
              }

            }
            return (bool) haveChildren;
        }
        
        /// <summary>
        /// 是否展開
        /// </summary>
        public bool Expanded
        {
            get { return expanded; }
            set { expanded = value; }
        }

        /// <summary>
        /// 階層層次
        /// </summary>
        public int SubLayer
        {
            get { return subLayer; }
        }
        /// <summary>
        /// 哈希值
        /// </summary>
        public int HashValue
        {
            get { return hashValue; }
        }

        /// <summary>
        /// 成員名稱
        /// </summary>
        public string MemberName
        {
            get {return memberName;}
        }

        /// <summary>
        /// 擁有者
        /// </summary>
        [XmlIgnore]
        public object Owner
        {
            get { return owner;}
        }
        /// <summary>
        /// Asks the reader with the owner value itself and caches the text. Without a reader it
        /// returns null.
        /// </summary>
        public string ValueToString()
        {
            if (valueToString == null && this.ThreadSafeValueRead != null)
            {
                valueToString = this.ThreadSafeValueRead.ValueToString(owner);
            }
            return valueToString;
        }

        /// <summary>
        /// Passes this member, not the owner, to the reader. The list is fetched once and reused
        /// after that.
        /// </summary>
        public ICollection<IMember> ChildMembers()
        {
            if (childMembers == null)
            {
                childMembers = threadSafeValueRead.ChildMembers(this);
            }
            return childMembers;
        }

        #region 消除資源
        public void Dispose()
        {
        }
        #endregion

        #region ISponsor 成員

        /// <summary>
        /// Remote lease: one day at first, each remote call extends it to at least 12 hours, and a
        /// sponsor has 12 hours to answer.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            ILease lease = (ILease)base.InitializeLifetimeService();
            lease.InitialLeaseTime = TimeSpan.FromDays(1);
            lease.RenewOnCallTime = TimeSpan.FromHours(12);
            lease.SponsorshipTimeout = TimeSpan.FromHours(12);
            return lease;
        }

        /// <summary>
        /// When asked as a sponsor, it renews the lease by one day each time.
        /// </summary>
        public TimeSpan Renewal(ILease lease)
        {
            return TimeSpan.FromDays(1);
        }
        #endregion
    }
    #endregion

    #region ListMemberCollection
    /// <summary>
    /// ListMember集合
    /// </summary>
    [Serializable]
    public class ListMemberCollection : ICollection<IMember>
    {
        List<IMember> members = new List<IMember>();

        /// <summary>
        /// Neither argument is stored; the collection starts empty.
        /// </summary>
        internal ListMemberCollection(ThreadSafeValueRead threadSafeValueRead,object Owner)
        {
        }

        #region 屬性
        /// <summary>
        /// 根據索引取得成員(索引式)
        /// </summary>
        public IMember this[int index]
        {
            get { return members[index]; }
        }
        /// <summary>
        /// 根據名稱取得成員
        /// </summary>
        public IMember this[string memberName]
        {
            // Returns the first member whose name matches, ignoring case, or null.
            get
            {
                foreach (IMember listMember in members)
                {
                    if (memberName.Equals(listMember.MemberName, StringComparison.OrdinalIgnoreCase))
                    {
                        return listMember;
                    }
                }
                return null;
            }
        }
        #endregion

        #region 方法
        public void Add(IMember item)
        {
            members.Add(item);
        }

        public void AddRange(IEnumerable<IMember> items)
        {
            // A null sequence is ignored instead of added.
            if (items != null)
            {
                members.AddRange(items);
            }
        }

        public void Clear()
        {
            members.Clear();
        }

        /// <summary>
        /// Matches by name ignoring case, not by reference. Every element must be a ListMember for
        /// the loop's cast to succeed.
        /// </summary>
        public bool Contains(IMember item)
        {
            foreach (ListMember listMember in members)
            {
                if (listMember.MemberName.Equals(item.MemberName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public bool Contains(string memberName)
        {
            foreach (IMember listMember in members)
            {
                if (listMember.MemberName.Equals(memberName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public void CopyTo(IMember[] array, int arrayIndex)
        {            
            members.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return members.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Unlike Contains, removal uses the member's Equals, so a different object with the same
        /// name is not removed.
        /// </summary>
        public bool Remove(IMember item)
        {
            return members.Remove(item);
        }

        public IEnumerator<IMember> GetEnumerator()
        {
            return members.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return members.GetEnumerator();
        }

        /// <summary>
        /// Orders by MemberName using culture-sensitive string comparison, with null entries first.
        /// </summary>
        public void Sort()
        {
            members.Sort(Comparer);
        }

        /// <summary>
        /// A null item sorts before any non-null one, and two nulls compare equal.
        /// </summary>
        int Comparer(IMember a, IMember b)
        {
            if ((a != null) && (b != null))
            {
                return a.MemberName.CompareTo(b.MemberName);
            }
            else if (a == b)
            {
                return 0;
            }
            else if (a != null)
            {
                return 1;
            }
            else
            {
                return -1;
            }
        }
        #endregion
    }
    #endregion
}
