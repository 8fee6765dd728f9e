/*
 * Wraps a BreakpointInfo for a script error and exposes it through remoting. Location, reason,
 * local and global members, call stack, Eval, Execute and Resume all forward to that object. The
 * error details are built lazily as a PSErrorData from the breakpoint's data.
 * FireErrorRaisedAndWait passes this wrapper to the error handler through BreakpointInfo. Its
 * remoting lease is set to one day, with twelve-hour renewals.
 */
using System;
using System.Management.Automation.Runspaces;
using System.Collections.Generic;
using Debugger.Common;
using System.Runtime.Remoting.Lifetime;
using System.Management.Automation;

namespace PowerShellDebugger
{
	public class ErrorInfo : MarshalByRefObject, IDisposable, IErrorInfo, ICloneable, ISponsor
	{
		private BreakpointInfo breakpointInfo;
		
		private IErrorData errorData;
		
		public BreakpointInfo BreakpointInfo()
		{
			return breakpointInfo;
		} /* BreakpointInfo */
		
		/// <summary>
		/// The lease starts at one day. A remote call tops it up to twelve hours when less remains,
		/// and a sponsor gets twelve hours to answer.
		/// </summary>
		public override object InitializeLifetimeService() 
		{
		   ILease lease = (ILease)base.InitializeLifetimeService();
		   lease.InitialLeaseTime = System.TimeSpan.FromDays(1);
		   lease.RenewOnCallTime = System.TimeSpan.FromHours(12);
		   lease.SponsorshipTimeout = System.TimeSpan.FromHours(12);
		   return lease;
		} /* InitializeLifetimeService */


		/// <summary>
		/// Clone constructor: the copy refers to the same BreakpointInfo object and starts with no
		/// cached error data.
		/// </summary>
		private ErrorInfo(ErrorInfo errorInfo)
		{
			this.breakpointInfo = errorInfo.breakpointInfo;
		}

		/// <summary>
		/// Chains to the four-argument constructor with a null message. It then disposes that
		/// BreakpointInfo and replaces it with one built by the three-argument BreakpointInfo
		/// constructor.
		/// </summary>
		internal ErrorInfo(Int32 line, Pipeline pipeline, BreakpointReason breakpointReason)
			: this(line, pipeline, breakpointReason, null)
		{
			this.breakpointInfo.Dispose();
			this.breakpointInfo = new BreakpointInfo(line, pipeline, breakpointReason);
		}

		internal ErrorInfo(Int32 line, Pipeline pipeline, BreakpointReason breakpointReason, Object Message)
		{
			this.breakpointInfo = new BreakpointInfo(line, pipeline, breakpointReason, Message);
		}

		~ErrorInfo()
		{
			breakpointInfo = null;
		}

		public void Resume()
		{
			this.breakpointInfo.Resume();
		}

		public IBreakpointLocation Location
		{
			get
			{
				return this.breakpointInfo.Location;
			}
		}

		public BreakpointReason BreakpointReason
		{
			get
			{
				return this.breakpointInfo.BreakpointReason;
			}
		}

		public IErrorData ErrorData
		{
			get
			{
				// Built on first read and then cached. If Data is not an ErrorRecord, the cast
				// yields null and PSErrorData fills in its -1 and empty-string values.
				if(this.errorData == null)
				{
					ErrorRecord errorRecord = this.breakpointInfo.Data as ErrorRecord;
					this.errorData = new PSErrorData(errorRecord);
				}
				return errorData;
			}
		}
		
		public ICollection<IMember> LocalMembers
		{
			get
			{
				return breakpointInfo.LocalMembers;
			}
		}
		
		public ICollection<IMember> GlobalMembers
		{
			get
			{
				return breakpointInfo.GlobalMembers;
			}
		} /* GlobalMembers */
		
		public ICollection<object> CallStack {
			get {
				return breakpointInfo.CallStack;
			} /* get */
		} /* CallStack */

		/// <summary>
		/// After this, Eval returns null and Execute returns false, because both check for the
		/// cleared reference.
		/// </summary>
		public void Dispose()
		{
			breakpointInfo.Dispose();
			breakpointInfo = null;
		}

		internal void FireErrorRaisedAndWait(ErrorRaisedEventHandler errorRaised, Object sender)
		{
			// Passes this wrapper, not the inner BreakpointInfo, as the object the handler
			// receives.
			this.breakpointInfo.FireBreakpointHitAndWait(errorRaised, sender, this);
		}

		public Object Clone()
		{
			return new ErrorInfo(this);
		}
		
		public object Eval(string value)
		{
			if (this.breakpointInfo != null)
			{
			  return this.breakpointInfo.Eval(value);
			}
			return null;
		}

		public bool Execute(string expression)
		{
			return (this.breakpointInfo != null && this.breakpointInfo.Execute(expression));
		}
		
		/// <summary>
		/// Sponsor callback: each time it is asked, it extends the lease by one day.
		/// </summary>
		public TimeSpan Renewal(ILease lease) 
		{
		   return System.TimeSpan.FromDays(1);
		} /* Renewal */
	}
}
