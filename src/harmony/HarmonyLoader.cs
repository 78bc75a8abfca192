/*
 * Loads harmony definitions from *.harmony XML files in the configured folder on a background task
 * and reloads them when the folder changes. process does a full load and sort, then loops on a
 * FileSystemWatcher or a reload request, calling processLoad each time. processLoad skips files
 * whose write time has not advanced in fileCheckTable and loads the rest under harmonyCS. loadFile
 * and ParseHarmony turn one file into HarmonyData, setting ErrorFlag on parse failures, and pass
 * it to HarmonyLoad.
 */
using GalaSoft.MvvmLight.Messaging;
using kid;
using kid.text;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;

namespace harmony
{
	public class HarmonyLoader
	{
		HarmonyEngine	he;

		DirectoryInfo	harmonyFolder;
		Task			task;
		
		bool			Loop;
		bool			ReloadFlag;

		/// <summary>
		/// Holds the last write time seen per file name without extension. Clearing it makes every
		/// file be examined again.
		/// </summary>
		Dictionary<string, DateTime>
						fileCheckTable = new Dictionary<string, DateTime>();

		public HarmonyLoader(HarmonyEngine he)
		{
			this.he = he;
		}

		void process()
		{
			processLoad();
			he.SortByIndex();

			FileSystemWatcher	watcher = new FileSystemWatcher();

			try
			{
				// If the setter rejects the folder, the error is logged and the task ends, so
				// later changes are not watched.
				watcher.Path = he.Param.HarmonyFolder;
			}
			catch
			{
				he.Log(HarmonyLogType.Error, "watcher.failed");
				watcher.Dispose();
				return;
			}

			watcher.Filter				= "*.harmony";
			watcher.NotifyFilter		= NotifyFilters.FileName | NotifyFilters.LastWrite;
			watcher.IncludeSubdirectories = false;

			while (gl.Loop && Loop)
			{
				// A reload asked for during a pass that did not start as one stays asked for.
				bool reload = ReloadFlag;
				if (reload)
				{
					fileCheckTable.Clear();
				}
				else if (watcher.WaitForChanged(System.IO.WatcherChangeTypes.All, gl.LoopMillisecond).TimedOut)
				{
					continue;
				}

				if (gl.Loop && Loop)
				{
					processLoad();
					// Clears only a reload that was already set when this pass began.
					if (reload)
						ReloadFlag = false;
				}
			}
			watcher.Dispose();
		}

		void processLoad()
		{
			he.LogRaw(HarmonyLogType.Debug, "processLoad()");

			gl.ResolveFolder(harmonyFolder.FullName);

			try
			{
				IEnumerable<FileInfo>
						fileInfos = harmonyFolder.EnumerateFiles().Where(x => x.Extension == ".harmony");

				foreach (FileInfo fi in fileInfos)
				{
					// filter same file check
					string	name = Path.GetFileNameWithoutExtension(fi.Name);
					he.LogDebug("enum: " + name);

					DateTime time;
					// A file is examined when it is new to the table or was written later than the
					// recorded time.
					if (fileCheckTable.TryGetValue(name, out time) == false || fi.LastWriteTime.IsLater(time))
					{
						lock (he.harmonyCS)
						{
							HarmonyItem item = he.FindHarmonyItem(name);
							if (item == null)
							{
								// new file
								if (gl.he.harmonyItem.Count >= gl.he.MaxHarmony)
								{
									he.Log(HarmonyLogType.Error, HarmonyLogFlag.Show1, "log.harmony.limit");
									if (he.RunMode != 0)
									{
										he.Log(HarmonyLogType.Error, HarmonyLogFlag.Show1, "log.harmony.limit2");
									}

									he.LogDebug("max reached");
									continue;
								}

								fileCheckTable[name] = fi.LastWriteTime;
								loadFile(fi, name);
								continue;
							}

							fileCheckTable[name] = fi.LastWriteTime;
							// An existing item is reparsed only during a reload or when the file
							// is newer than the data already held.
							if (ReloadFlag || fi.LastWriteTime.IsLater(item.Data.UpdatedTime))
								loadFile(fi, name);
						}
					}
				}
			}
			catch
			{
			}
		}

		void loadFile(FileInfo fi, string name)
		{
			he.LogDebug("loadFile: " + name);

			// Files over MaxHarmonySize are refused before they are opened.
			if (fi.Length > HarmonyConst.MaxHarmonySize)
			{
				he.Log(HarmonyLogType.Error, "core.file.error.size", name);
				return;
			}

			try
			{
				using (FileStream stream = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read))
				{
					// An empty file adds a new, blank harmony instead of being parsed.
					if (gl.IsEmptyText(stream))
					{
						// new file
						gl.he.HarmonyAdd(name);
						Messenger.Default.Send(HarmonyEngineId.InformHarmonyAdded);

						return;
					}

					HarmonyData	data = new HarmonyData();
					data.Name = name;

					try
					{
						ParseHarmony(stream, name, ref data);
					}
					catch
					{
						parseError(data, name, null);
					};
					// Data that failed parsing keeps ErrorFlag and any sets read so far, and is
					// still stored with the file time.
					data.UpdatedTime = fi.LastWriteTime;
					data.UpdateFlag = false;

					gl.he.HarmonyLoad(name, data);
				}
			}
			catch
			{
				he.Log(HarmonyLogType.Error, "core.file.error", name);
			}
		}
		
		void ParseHarmony(Stream stream, string name, ref HarmonyData data)
		{
			string	error = null;
			XDocument	xdoc;
			XElement	root;

			try
			{
				xdoc = XDocument.Load(stream);
			}
			catch (Exception e)
			{
				data.ErrorFlag = true;
				he.Log(HarmonyLogType.Error, "parser.error.xml", name);
				he.LogRaw(HarmonyLogType.Error, e.Message);
				return;
			}

			// root
			root = xdoc.Root;
			if (root == null || root.Name != "harmony")
			{
				error = "parser.error.harmony";
				parseError(data, name, error);
				return;
			}
			
			// auto
			bool	auto = false;
			try
			{
				// A missing or unconvertible auto attribute leaves auto false, which rejects the
				// file.
				auto = (root.Attribute("auto")?.Value).ToBoolean();
			}
			catch
			{}

			if (auto == false)
			{
				error = "parser.error.harmonyauto";
				parseError(data, name, error);
				return;
			}

			// passcode
			if (he.RunMode != 0)
			{
				uint	pass = 0;
				try
				{
					// A missing or malformed code leaves pass at 0. It must equal
					// GetPassCode(name), the value HarmonySaver writes.
					pass = BitConverter.ToUInt32(tool.HexToByte(root.Attribute("code")?.Value), 0);
				}
				catch
				{
				}

				if (pass != he.GetPassCode(name))
				{
					error = "parser.error.passcode";
					parseError(data, name, error);
					return;
				}
			}

			// description
			data.Description = root.Element("description")?.Value;

			// set
			foreach (XElement elem in root.Elements("set"))
			{
				// name
				string	taskName = elem.Attribute("name")?.Value;
				if (taskName == null)
				{
					error = "parser.error.noname";
					parseError(data, name, error);
					return;
				}

				// cehck same name
				if (data.FindTask(taskName) != null)
				{
					error = "parser.error.samename";
					parseError(data, name, error);
					return;
				}

				HarmonyState	state = new HarmonyState();

				// settask
				Enum.TryParse(elem.Attribute("settask")?.Value, out state.TaskType);

				foreach (XElement taskElem in elem.Elements())
				{
					// Each child of a set goes to the core parser, which reports failure only
					// through error.
					gl.he.Core.ParseStateNode(null, taskElem, state, out error);
					if (error != null)
					{
						// parser error
						parseError(data, name, error);
						return;
					}
				}

				var		task = new TaskData(state);
				task.Name = taskName;
				task.UpdateFlag = false;

				data.Task.Add(task);
			}
		}

		void parseError(HarmonyData data, string name, string error)
		{
			data.ErrorFlag = true;
			he.Log(HarmonyLogType.Error, "parser.error.xml", name);
			if (error != null)
				he.Log(HarmonyLogType.Error, error, name);
		}

		public void Start()
		{
			if (harmonyFolder == null)
				harmonyFolder = new DirectoryInfo(he.Param.HarmonyFolder);

			if (task == null)
			{
				Loop		= true;
				task		= Task.Run(() => { process(); });
			}
		}

		public void Stop()
		{
			Loop = false;
			if (task != null)
			{
				task.Wait();
				task		= null;
			}
		}

		public void Reload()
		{
			if (task != null)
			{
				ReloadFlag	= true;
			}
		}
	}
}
