/*
 * Wraps one debug property entry reported by the script engine as a variable with a name, type,
 * value and nested members. The static Variables overloads list the members of a stack frame or of
 * any debug property. The instance Variables method and the cached Properties list the members of
 * this variable's own DebugProp, so a caller can walk the tree one level at a time. Enumeration
 * failures are swallowed, so the result may be an empty or partial array.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using ActiveScriptLibLib;
using Debugger.ScriptingEx.Helpers;


namespace Debugger.ScriptingEx.Helpers.Variables
{
	/// <summary>
	/// Summary description for Variable.
	/// </summary>
	public class Variable
	{
		/// <summary>
		/// 
		/// </summary>
		protected ActiveScriptLibLib.DebugPropertyInfo PropertyInfo;

		/// <summary>
		/// 
		/// </summary>
		/// <param name="PropertyInfo"></param>
		public Variable(ActiveScriptLibLib.DebugPropertyInfo PropertyInfo)
		{
			this.PropertyInfo=PropertyInfo;
		}
		
		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public string Name
		{
			get
			{
				return this.PropertyInfo.Name;	
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public string Description
		{
			get
			{
				return this.PropertyInfo.FullName;	
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public string Type
		{
			get
			{
				return this.PropertyInfo.Type;	
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public string Value
		{
			get
			{
				return this.PropertyInfo.Value;	
			}
			set
			{
				// The engine is updated first, with radix 10; the cached Value changes only if
				// that call returns without throwing.
				this.PropertyInfo.DebugProp.SetValueAsString(value,10);
				this.PropertyInfo.Value=value;
			}
		}

		
		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public bool HasProperties
		{
			get
			{
				bool ret=false;
				ActiveScriptLibLib.IDebugProperty debugProp=PropertyInfo.DebugProp;
				// Before Properties is loaded, the count comes from a name-only enumeration, so no
				// Variable objects are built; a failure or a missing enumerator yields false.
				if(this.properties==null)
				{
					try
					{
				
						ActiveScriptLibLib.IEnumDebugPropertyInfo iEnumDebugPropertyInfo;
						System.Guid iid = typeof(ActiveScriptLibLib.IEnumDebugPropertyInfo).GUID;

				
						debugProp.EnumMembers(ActiveScriptLibLib.DBGPROP_INFO_FLAGS.DBGPROP_INFO_NAME,10,ref iid,out iEnumDebugPropertyInfo);
				
						if(iEnumDebugPropertyInfo!=null)
						{
							uint count=0;
							iEnumDebugPropertyInfo.GetCount(out count);
							ret=(count!=0);
						}
					}
					catch{}
				}
				else
				{
					// Once Properties is cached, its length gives the answer; a failed load cached
					// an empty array, which reads as false.
					ret=Properties.GetLength(0)>0;
				}
				
				
				return ret;

			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public Variable[] Properties
		{
			get
			{
				if(this.properties==null)
				{
					// The result is cached even when it is empty, so the engine is not asked again
					// for this variable.
					this.properties=this.Variables();  
				}
				return this.properties;
			}
		}

		/// <summary>
		/// 
		/// </summary>
		private Variable[] properties=null;

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public static Variable[] Variables(ActiveScriptLibLib.DebugStackFrameDescriptor stackFrame)
		{
			ActiveScriptLibLib.IDebugProperty debugProp;
			stackFrame.pdsf.GetDebugProperty(out debugProp);

			return Variables(debugProp);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public static Variable[] Variables(ActiveScriptLibLib.IDebugProperty debugProp)
		{
			ArrayList list=new ArrayList();
			
			try
			{
				ActiveScriptLibLib.IEnumDebugPropertyInfo iEnumDebugPropertyInfo;
				System.Guid iid = typeof(ActiveScriptLibLib.IEnumDebugPropertyInfo).GUID;
				
				// Besides name, type and value, the flags ask for the attributes and the
				// IDebugProperty itself, which Value, HasProperties and Variables() later use
				// through DebugProp.
				debugProp.EnumMembers(ActiveScriptLibLib.DBGPROP_INFO_FLAGS.DBGPROP_INFO_NAME
					|ActiveScriptLibLib.DBGPROP_INFO_FLAGS.DBGPROP_INFO_TYPE
					|ActiveScriptLibLib.DBGPROP_INFO_FLAGS.DBGPROP_INFO_VALUE
					|ActiveScriptLibLib.DBGPROP_INFO_FLAGS.DBGPROP_INFO_ATTRIBUTES
					|ActiveScriptLibLib.DBGPROP_INFO_FLAGS.DBGPROP_INFO_DEBUGPROP
					,10
					,ref iid,out iEnumDebugPropertyInfo);
				
				if(iEnumDebugPropertyInfo!=null)
				{
					iEnumDebugPropertyInfo.Reset();
					
					ActiveScriptLibLib.DebugPropertyInfo[] _info=new DebugPropertyInfo[1];
					
					
					uint cnt=0;
					
					iEnumDebugPropertyInfo.GetCount(out cnt);
					
					// Members are fetched one at a time up to the reported count, and a fetch that
					// returns nothing is skipped. An exception keeps what was gathered so far:
					// with a count of 3 and the second Next throwing, one Variable is returned.
					for(int j=0;j<cnt;j++)
					{
						System.UInt32 pceltFetched=0;
					
						iEnumDebugPropertyInfo.Next(1,_info,out pceltFetched);
									
						if(pceltFetched>0)
						{
							list.Add(new Variable(_info[0]));
						}
					};
					
				}
			}
			catch(Exception)
			{
						
			}
			
			return (Variable[]) list.ToArray(typeof(Variable));
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public Variable[] Variables()
		{
			ActiveScriptLibLib.IDebugProperty debugProp=PropertyInfo.DebugProp;
			
			ArrayList list=new ArrayList();
			
			try
			{
				ActiveScriptLibLib.IEnumDebugPropertyInfo iEnumDebugPropertyInfo;
				System.Guid iid = typeof(ActiveScriptLibLib.IEnumDebugPropertyInfo).GUID;
				
				
				// The child enumeration asks for the fields that were valid on this variable, not
				// for the fixed mask used by the static overload.
				debugProp.EnumMembers(this.PropertyInfo.ValidFields,10,ref iid,out iEnumDebugPropertyInfo);

				if(iEnumDebugPropertyInfo!=null)
				{
					iEnumDebugPropertyInfo.Reset();

					uint cnt=0;

					iEnumDebugPropertyInfo.GetCount(out cnt);
					
					System.UInt32 pceltFetched=0;
					
					DebugPropertyInfo[] _info=new  DebugPropertyInfo[cnt];
					
					// All cnt entries are requested in one call, and a Variable is made for every
					// slot of the array.
					iEnumDebugPropertyInfo.Next(cnt,_info,out pceltFetched);
						
					foreach(DebugPropertyInfo info in _info)
					{
							list.Add(new Variable(info));
					}
				}
			}
			catch(Exception)
			{
						
			}
			return (Variable[]) list.ToArray(typeof(Variable));
		
		}
	}
}
