/*
 * Buffers console output objects, each tagged with colors, in a queue shared between writers and a
 * reader. AddData enqueues under a lock and signals an AutoResetEvent. The reader calls WaitData
 * to block until something arrives, then drains items with GetData, which returns null when the
 * queue is empty. Stop turns off enqueuing and signals the event so that a blocked reader wakes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Management.Automation.Host;

namespace PowerShellDebugger
{
	public class QueueConsoleWrite
	{
		private PSHostRawUserInterface rawUI;
		private Queue<ColorData> datas = new Queue<ColorData>();
		private Boolean live = true;
		private AutoResetEvent autoResetEvent = new AutoResetEvent(false);
		
		public QueueConsoleWrite(PSHostRawUserInterface rawUI)
		{
			this.rawUI = rawUI;
		}
		
		~QueueConsoleWrite()
		{
			autoResetEvent.Close();
		}
		
		public Boolean Live()
		{
			return live;
		}
		
		public void Stop()
		{
			live = false;
			autoResetEvent.Set();
		}
		
		public void AddData(Object data)
		{
			// Tags the object with the raw UI's colors at the moment of the call.
			AddData(new ColorData(rawUI.ForegroundColor, rawUI.BackgroundColor, data));
		}
		
		public void AddData(ColorData data)
		{
			// The lock covers the whole if, and after Stop new data is dropped. A PSObject that
			// wraps a String is unwrapped, so the string itself is queued.
			lock (datas)
			if(live)
            {
                if (data.Data is System.Management.Automation.PSObject)
                {
                    if (!((data.Data as System.Management.Automation.PSObject).ImmediateBaseObject is String))
                    {
                        datas.Enqueue(data);
                        autoResetEvent.Set();
                    }
                    else
                    {
                        datas.Enqueue(new ColorData(data.ForeColor, data.BackColor, (data.Data as System.Management.Automation.PSObject).ImmediateBaseObject));
                        autoResetEvent.Set();
                    }
                }
                else
                {
                    datas.Enqueue(data);
                    autoResetEvent.Set();
                }
            }
		}
		
		public void WaitData()
		{
			// Waits only while the queue is empty and still live; after Stop it returns at once.
			if(this.datas.Count == 0)
			{
				if(live)
				{
					autoResetEvent.WaitOne();
					autoResetEvent.Reset();
				}
			}
		}
		
		public ColorData GetData()
		{
			lock (datas)
			{
				return ((this.datas.Count == 0) ? null : this.datas.Dequeue());
			}
		}
		
		public Boolean HaveData()
		{
			return ((this.datas != null) && this.datas.Count > 0);
		}
	}
}
