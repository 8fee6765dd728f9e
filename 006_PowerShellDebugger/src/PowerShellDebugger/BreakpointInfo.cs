using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.Remoting.Lifetime;
using Debugger.Common;

namespace PowerShellDebugger
{
	/// <summary>
	/// A stop of the debugged script: where, why, and what can be read and run at that statement.
	/// </summary>
	public class BreakpointInfo : MarshalByRefObject, IBreakPointInfo, IDisposable, ISponsor
	{
		private readonly Pipeline pipeline;
		private readonly BreakpointLocation location;
		private readonly BreakpointReason breakpointReason;
		private readonly Object data;
		/// <summary>
		/// Serves value reads while the script is stopped and holds it until Resume; the member
		/// collections share it.
		/// </summary>
		private ThreadSafeValueRead threadSafeValueRead = new ThreadSafeValueRead();

		internal BreakpointInfo(Int32 line, Pipeline pipeline, BreakpointReason breakpointReason)
			: this(line, pipeline, breakpointReason, null)
		{
		}

		internal BreakpointInfo(Int32 line, Pipeline pipeline, BreakpointReason breakpointReason, Object message)
		{
			// Only the line is known here; the location's second argument is left null.
			this.location = new BreakpointLocation(line, null);
			this.pipeline = pipeline;
			this.breakpointReason = breakpointReason;
			this.data = message;
		}

		/// <summary>
		/// Remoting lease: one day at the start, topped up to 12 hours on each call, and sponsors
		/// get 12 hours to answer.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			ILease lease = (ILease)base.InitializeLifetimeService();
			lease.InitialLeaseTime = System.TimeSpan.FromDays(1);
			lease.RenewOnCallTime = System.TimeSpan.FromHours(12);
			lease.SponsorshipTimeout = System.TimeSpan.FromHours(12);
			return lease;
		}

		/// <summary>
		/// When asked as a sponsor, extends the lease by one more day.
		/// </summary>
		public TimeSpan Renewal(ILease lease)
		{
			return System.TimeSpan.FromDays(1);
		}

		public IBreakpointLocation Location
		{
			get { return this.location; }
		}

		public BreakpointReason BreakpointReason
		{
			get { return this.breakpointReason; }
		}

		public Object Data
		{
			get { return this.data; }
		}

		/// <summary>
		/// Runs a script at the stopped statement, in its scope (the script waits in a host call meanwhile).
		/// </summary>
		private static Collection<PSObject> Invoke(Pipeline pipeline, string script)
		{
			// false: the nested command is not added to the session history.
			using (Pipeline nested = pipeline.Runspace.CreateNestedPipeline(script, false))
			{
				return nested.Invoke();
			}
		}

		private ICollection<IMember> Members(string scope)
		{
			ListMemberCollection members = new ListMemberCollection(this.threadSafeValueRead, null);
			// scope goes into the command text as it is, so it must be a scope name such as Local
			// or Global.
			foreach (PSObject variable in Invoke(this.pipeline, "Get-Variable -Scope " + scope))
			{
				string name = (string)variable.Members["Name"].Value;
				members.Add(new ListMember(name, variable.Members["Value"].Value, this.threadSafeValueRead, 0, name.GetHashCode()));
			}
			return members;
		}

		public ICollection<IMember> LocalMembers
		{
			get { return Members("Local"); }
		}

		public ICollection<IMember> GlobalMembers
		{
			get { return Members("Global"); }
		}

		/// <summary>
		/// The callers, innermost first, without the frames of this query and of the debugger's pipeline.
		/// </summary>
		public ICollection<object> CallStack
		{
			get
			{
				List<object> frames = new List<object>();
				// Skip 1 drops the innermost frame, which is this query's own; SkipLast 1 drops
				// the outermost, which is the debugger's pipeline. Each frame becomes "Command:
				// line N".
				foreach (PSObject frame in Invoke(this.pipeline, "Get-PSCallStack | Select-Object -Skip 1 | Select-Object -SkipLast 1 | ForEach-Object { $_.Command + ': line ' + $_.ScriptLineNumber }"))
				{
					frames.Add(frame.ToString());
				}
				return frames;
			}
		}

		/// <summary>
		/// How deep the stopped statement runs: 3 at the top of the debugged script, one more in each function it calls.
		/// </summary>
		public Int32 ScopeDepth
		{
			get { return GetScopeDepth(this.pipeline); }
		}

		internal static Int32 GetScopeDepth(Pipeline pipeline)
		{
			// @() makes the result an array, so a single frame still has a Count; this query's own
			// frame is counted as well.
			return (int)Invoke(pipeline, "@(Get-PSCallStack).Count")[0].BaseObject;
		}

		public Object Eval(string value)
		{
			try
			{
				Collection<PSObject> results = Invoke(this.pipeline, value);
				// A single result is returned by itself, and any other count, zero included, as
				// the collection; a failure comes back as its message text instead of being
				// thrown.
				return results.Count == 1 ? (object)results[0] : results;
			}
			catch (Exception e)
			{
				return e.Message;
			}
		}

		public bool Execute(string expression)
		{
			try
			{
				using (Pipeline nested = this.pipeline.Runspace.CreateNestedPipeline(expression, false))
				{
					nested.Invoke();
					// Success means the run wrote no error records; an exception also gives false.
					return nested.Error.Count == 0;
				}
			}
			catch
			{
				return false;
			}
		}

		public void Resume()
		{
			this.threadSafeValueRead.Resume();
		}

		/// <summary>
		/// Raises the event with (sender, arg) and serves value reads until Resume.
		/// </summary>
		internal void FireBreakpointHitAndWait(Delegate eventHandler, Object sender, Object arg)
		{
			this.threadSafeValueRead.FireBreakpointHitAndWait(eventHandler, sender, this, new object[] { arg });
		}

		/// <summary>
		/// A second call finds the field null and does nothing.
		/// </summary>
		public void Dispose()
		{
			if (this.threadSafeValueRead != null)
			{
				this.threadSafeValueRead.Dispose();
			}
			this.threadSafeValueRead = null;
		}
	}
}
