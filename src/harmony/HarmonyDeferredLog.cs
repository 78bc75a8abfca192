/*
 * Buffers task log entries from any thread and flushes them once a second on the UI dispatcher.
 * LogTask only enqueues under logCS, while each timer tick takes harmonyCS and then logCS. The
 * tick drains the queue, writes each entry to its harmony item's nlogger and taskLog, and trims
 * taskLog to MaxTaskLog. If anything was drained, it sends ScrollTaskLog once.
 */
using System;
using System.Collections.Generic;

using System.ComponentModel.Design;

using System.Windows.Threading;

using GalaSoft.MvvmLight.Messaging;

using kid;
using kid.text;

namespace harmony
{
	public class HarmonyDeferredLog
	{
		public class DeferredLogItem
		{
			public DateTime		date;
			public string		harmony;
			public string		set;
			public HarmonyLogType	logType;
			public int			id;
			public string		text;

			public DeferredLogItem(string harmony, string set, HarmonyLogType logType, int id, string text)
			{
				// The timestamp is taken at enqueue time, so the text written to nlogger shows
				// when the event was logged, not when the tick flushed it.
				this.date	= DateTime.Now;
				this.harmony = harmony;
				this.set	= set;
				this.logType = logType;
				this.id		= id;
				this.text	= text;
			}
		}

		HarmonyEngine		he;
		DispatcherTimer		timer;

		object				logCS;
		Queue<DeferredLogItem> logItem;

		public HarmonyDeferredLog(HarmonyEngine he)
		{
			this.he = he;

			logCS		= new object();
			logItem		= new Queue<DeferredLogItem>();

			timer	= new DispatcherTimer(DispatcherPriority.Normal, gl.ui);
			timer.Interval = new TimeSpan(0, 0, 1);		// 1s interval
			timer.Tick += timer_tick;

			timer.Start();
		}

		public void LogTask(string harmony, string set, HarmonyLogType logType, int id, string text)
		{
			lock (logCS)
				logItem.Enqueue(new DeferredLogItem(harmony, set, logType, id, text));
		}

		void timer_tick(object sender, EventArgs e)
		{
			lock (he.harmonyCS)
			{
				lock (logCS)
				{
					bool	dequeued = logItem.Count > 0;
					while (logItem.Count > 0)
					{
						DeferredLogItem	d = logItem.Dequeue();
						// An entry whose harmony name finds no item is discarded, but it still
						// counts as dequeued for the scroll message.
						HarmonyItem item = he.FindHarmonyItem(d.harmony);
						if (item != null)
						{
							string	text = d.date.ToString("[MM/dd HH:mm:ss] ") + d.text;
							item.nlogger.Info(text);

							item.taskLog.Add(new HarmonyEngineLog(
												d.harmony, d.set, d.logType, d.id, HarmonyLogFlag.None, DateTime.Now, d.text));
							// Removes entries from the front until Count equals MaxTaskLog. For
							// example, Count 105 with MaxTaskLog 100 removes the 5 oldest, and a
							// Count at or below the limit removes none.
							for (int i = item.taskLog.Count - he.MaxTaskLog; i > 0; i--)
								item.taskLog.RemoveAt(0);
						}
					}

					if (dequeued)
						Messenger.Default.Send<HarmonyEngineId>(HarmonyEngineId.ScrollTaskLog);
				}
			}
		}
	}
}
