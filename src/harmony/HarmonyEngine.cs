/*
 * Manages a list of named harmony items, each holding tasks, and runs them one at a time on a
 * background worker that hands each one to HarmonyCore. The worker sleeps on an event that
 * StartEngine sets. Each time it wakes it picks the first item in Waiting state, builds the
 * process parameters, and may ask the user before writing into destination folders that are not
 * empty. Core callbacks then update item and task states and feed the log. The same class also
 * keeps the item list, the log list, the pass code and the license limits. Most of this is guarded
 * by the harmonyCS and harmonyLogCS locks, which WPF bindings share.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Data;
using System.Globalization;
using System.Diagnostics;
using kid;
using kid.crypto;
using kid.text;
using kid.wpf;
using ProtoBuf;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Threading;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;

#region HarmonyEngine

namespace harmony
{
/// <summary>
/// Central engine object. Call Initialize before Start, and call Exit before Wait: Wait only wakes
/// the worker so that it can see the Terminate flag that Exit sets.
/// </summary>
public class HarmonyEngine
{
	public HarmonyCore Core;
	HarmonyLoader Loader;
	HarmonySaver Saver;
	public HarmonyEngineParam Param { get; private set; }
	/// <summary>
	/// Builds a label from RunMode and BetaFlag. For example, RunMode 1 with BetaFlag 1 gives "beta
	/// (trial)", and RunMode 0 with BetaFlag 0 gives an empty string.
	/// </summary>
	public string RunModeText {
		get {
			if (RunMode==0) { 
				if (BetaFlag==0) { return ""; }
				else { return "beta"; }
			} else {
				if (BetaFlag==0) { return "trial"; }
				else { return "beta (trial)"; }
			}
		}
	}
	//--------------------------------------
	public ObservableCollection<HarmonyItem> harmonyItem { get; private set; }
	/// <summary>
	/// Returns the first item whose Name matches exactly (case-sensitive), or null. Callers that
	/// change the list take harmonyCS around it.
	/// </summary>
	public HarmonyItem FindHarmonyItem(string name)
	{
		return harmonyItem.FirstOrDefault( x=>(x.Name==name) );
	}
	public bool  CheckHarmonyItem(string name)
	{
		return harmonyItem.Any( x=>(x.Name==name) );
	}
	public uint PassCode { get; private set; }
	RNGCryptoServiceProvider RNGProvider = new RNGCryptoServiceProvider();
	Adler32 Adler32 = new Adler32();
	//--------------------------------------
	public HarmonyLicense License;
	/// <summary>
	/// 1 means trial and 0 means licensed. SetLicense sets it to 0 only for a decoded license that
	/// has days remaining.
	/// </summary>
	public int RunMode = 1;
	public int BetaFlag = 1;
	//------------------------
	public object harmonyCS = new object();	// lock
	/// <summary>
	/// Starting limits on items and on tasks per item. SetLicense raises both to 100 once a valid
	/// license is accepted.
	/// </summary>
	public int MaxHarmony = 3;
	public int MaxTask = 3;
	public HarmonyUpdater Updater;
	//--------------------------------------
	TaskCore		engineCore = new TaskCore();
	/// <summary>
	/// Auto-reset, so each Set releases exactly one WaitOne in the worker loop. Several calls made
	/// while the worker is busy collapse into one wake-up.
	/// </summary>
	AutoResetEvent	engineEvent = new AutoResetEvent(false);
	public bool EngineRunning { get; private set; }
	public bool EnginePaused
	{
		get
		{	return engineCore.Pause;	}
		set
		{	engineCore.Pause = value;	}
	}
	public void StopEngine()
	{
		engineCore.Stop = true;
	}
	/// <summary>
	/// True only while a run is in progress and no stop has been asked for yet. The worker clears
	/// Stop each time it wakes.
	/// </summary>
	public bool StopEngineCan()
	{
		return (EngineRunning && (!engineCore.Stop));
	}
	//------------------------
	Task engineTask;
	//--------------------------------------
	public ObservableCollection<HarmonyEngineLog> harmonyLog { get; private set; }
	public object harmonyLogCS = new object();	// lock
	/// <summary>
	/// Texts already logged with the Show1 flag. A repeated text with that flag is dropped, and
	/// nothing here clears the set, so each text shows at most once per engine instance.
	/// </summary>
	public HashSet<string> harmonyLogShow1 { get; private set; } = new HashSet<string>();
	HarmonyDeferredLog DeferredLog;
	/// <summary>
	/// Caps the in-memory log. LogRaw removes the oldest entries beyond this count.
	/// </summary>
	public int MaxHarmonyLog = 100;
	public int MaxTaskLog = 100;

	//--------------------------------------
	public HarmonyEngine()
	{
		//
		Core = new HarmonyCore();
		//
		harmonyItem = new ObservableCollection<HarmonyItem>();
		// Lets WPF bindings read these collections from other threads. Every writer must hold the
		// matching lock object.
		BindingOperations.EnableCollectionSynchronization( harmonyItem, harmonyCS );
		//
		harmonyLog = new ObservableCollection<HarmonyEngineLog>();
		BindingOperations.EnableCollectionSynchronization( harmonyLog, harmonyLogCS );
		//
		Loader = new HarmonyLoader(this);
		Saver = new HarmonySaver(this);
		DeferredLog = new HarmonyDeferredLog(this);
		//
		License = new HarmonyLicense();
		Updater = new HarmonyUpdater(this);
	}

	//--------------------------------------
	public void Initialize( HarmonyEngineParam p )
	{
		Param = p;
		//
		HarmonyCoreParam hc_param = new HarmonyCoreParam();
		hc_param.BaseFolder = p.HarmonyFolder;
		// Deletion hook for the core. It calls the shell file operation with undo allowed, so
		// files go to the Recycle Bin, and with all dialogs and errors suppressed.
		hc_param.DeleteFile
			= ( (path) => {
				kid.native.SHFILEOPSTRUCT f = new kid.native.SHFILEOPSTRUCT();
				f.hwnd = IntPtr.Zero;
				f.wFunc = kid.native.FOFunc.FO_DELETE;
				// SHFileOperation reads pFrom as a list of null-terminated paths that ends with an
				// extra null. Hence the two trailing nulls for a single path.
				f.pFrom = path + "\0\0";
				f.pTo = null;
				f.fFlags = (kid.native.FOFlags.FOF_SILENT
							| kid.native.FOFlags.FOF_NOCONFIRMATION
							| kid.native.FOFlags.FOF_ALLOWUNDO
							| kid.native.FOFlags.FOF_NOERRORUI);
				f.fAnyOperationsAborted = false;
				f.hNameMappings = IntPtr.Zero;
				f.lpszProgressTitle = null;
				kid.native.Methods.SHFileOperation( ref f );
			} );
		Core.Initialize( hc_param );
	}

	//--------------------------------------
	public uint GetPassCode(string name)
	{
		uint crc;
		using( MemoryStream ms = new MemoryStream() )
		using( BinaryWriter w = new BinaryWriter(ms) )
		{
			w.Write(	PassCode	);
			w.Write(	Encoding.UTF8.GetBytes(name)	);
			w.Write(	PassCode	);
			// The stream must be rewound, or the hash would read from the end and see no bytes.
			ms.Position = 0;
			crc = BitConverter.ToUInt32(	Adler32.ComputeHash(ms), 0	);
		}
		return crc;
	}
	//------------------------
	public void DeleteLicense()
	{
		RunMode = 1;
		License.CurentLicense = null;
		License.CurentFirstName = null;
		License.CurentLastName = null;
		License.CurentLicenseCode = null;
		//
		gl.settings.first_name = null;
		gl.settings.last_name = null;
		gl.settings.license_code = null;
	}
	/// <summary>
	/// A license that fails to decode, by exception or as null, leaves RunMode untouched and
	/// returns null. A decoded license with zero remaining days sets trial mode and is not stored.
	/// Any other result sets licensed mode, stores the license and raises the limits.
	/// </summary>
	public LicenseInfo SetLicense(string firstName, string lastName, string licenseCode)
	{
		LicenseInfo li;
		try {
			li = License.DecodeLicense(firstName, lastName, licenseCode);
		} catch {
			li = null;
		}
		if (li != null) {
			if (li.remainingDays==0) {
				// expired
				RunMode = 1;
			} else {
				RunMode = 0;
			}
		}
		if ((li!=null)&&(li.remainingDays!=0)) {
			// valid
			License.CurentLicense = li;
			License.CurentFirstName = firstName;
			License.CurentLastName = lastName;
			License.CurentLicenseCode = licenseCode;
			//
			gl.settings.first_name = firstName;
			gl.settings.last_name = lastName;
			gl.settings.license_code = licenseCode;
			// 
			MaxHarmony = 100;
			MaxTask = 100;
		}
		return li;
	}
	/// <summary>
	/// Builds the localized license text. The type line uses code 1, code 3, or a fallback for any
	/// other value. The remaining-days line appears only when the license code is not 0.
	/// </summary>
	public string GetLicenseText()
	{
		StringBuilder sb = new StringBuilder();
		LicenseInfo li = License.CurentLicense;
		if ((li==null)||(li.remainingDays==0)) {
			sb.Append(   gl.c4["settings.lic.nolic"]   );
		} else {
			sb.Append(   gl.c4["settings.lictext.valid"]   ).Append("\r\n\r\n");
			sb.Append(   gl.c4["settings.lictext.name"]   ).Append(   License.CurentLastName   ).Append(" ").Append(   License.CurentFirstName   ).Append("\r\n");
			sb.Append(   gl.c4["settings.lictext.date"]   ).Append(   License.CurentLicense.dateTime.ToShortDateString()   ).Append("\r\n");
			sb.Append(   gl.c4["settings.lictext.type"]   );
			if (License.CurentLicense.license==1) {
				sb.Append(   gl.c4["settings.lictext.type.1"]   );
			} else if (License.CurentLicense.license==3) {
				sb.Append(   gl.c4["settings.lictext.type.3"]   );
			} else {
				sb.Append(   gl.c4["settings.lictext.type.0"]   );
			}
			sb.Append("\r\n");
			if (License.CurentLicense.license!=0) {
				sb.Append(   gl.c4["settings.lictext.days"]   ).Append(   License.CurentLicense.remainingDays   ).Append("\r\n");
			}
		}
		return sb.ToString();
	}

	//--------------------------------------
	public void SaveSettings()
	{
		gl.settings.last_runmode = RunMode;
	}
	public void Save()
	{
		Saver.Save();
		SaveLog();
	}
	/// <summary>
	/// Writes to the "HarmonyLog" stream only the entries flagged Save1, serialized with protobuf.
	/// LoadLog resets that flag on the entries it loads, so each save holds the entries flagged
	/// since the last load.
	/// </summary>
	public void SaveLog()
	{
		lock (harmonyLogCS) {
			using( MemoryStream ms = new MemoryStream() ) {
				var ie = harmonyLog.Where(x=>(x.Flag==HarmonyLogFlag.Save1));
				Serializer.Serialize( ms, ie );
				gl.stream.Set("HarmonyLog", ms);
			}
		}
	}

	//--------------------------------------
	public void StartEngine()
	{
		engineEvent.Set();
	}
	//------------------------
	class HarmonyEngineTemp
	{
		public string	name;
		public string	currentCulture;
		public List<string> 	destCheckView;
		public HashSet<string>	destCheckLower;
		public List<string> 	destCheckNext;
		public HarmonyEngineTemp()
		{
			currentCulture = null;
			destCheckView = new List<string>();
			destCheckLower = new HashSet<string>();
			destCheckNext = new List<string>();
		}
	}
	/// <summary>
	/// Runs on the engine task until Terminate is set. Terminate is checked on both sides of
	/// WaitOne, so a wake from Wait ends the loop without doing any work.
	/// </summary>
	void engineProcess()
	{
		HarmonyEngineTemp	temp = new HarmonyEngineTemp();
		bool	loopFlag;
		HarmonyCoreProcess p = new HarmonyCoreProcess();
		p.Core    = engineCore;
		p.Log     = engineLog;
		p.Report  = engineReport;
		p.Status  = engineStatus;
		p.Confirm = engineConfirm;
		p.OptionAllowRelativePath = false;
		//
		while (true) {
			if (engineCore.Terminate)  break;
			engineEvent.WaitOne();
			if (engineCore.Terminate)  break;
			engineCore.Stop  = false;
			engineCore.Pause = false;
			//
			string cu;
			// Copies the culture chosen in the UI onto this worker thread, and only when it
			// changed, so localized text built here matches the UI.
			gl.c4.GetCulture(out cu);
			if (cu!=temp.currentCulture) {
				temp.currentCulture = cu;
				Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(temp.currentCulture);
				Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(temp.currentCulture);
			}
			while (true) {
				if (engineCore.Terminate) {
					if (EngineRunning) {
						EngineRunning = false;
						Messenger.Default.Send<HarmonyEngineId>(HarmonyEngineId.InformProcessChanged);
					}
					return;
				}

				LogDebug("engine process");
				// Picks the first Waiting item under the lock. engineProcess_prepare marks it
				// Working, so the next pass moves on to another item. When none is left, the inner
				// loop ends.
				lock (harmonyCS) {
					loopFlag = false;
					foreach (var item in harmonyItem)
					{
						if (item.State==HarmonyProcessState.Waiting) {
							engineProcess_prepare(temp, p, item);
							loopFlag = true;
							break;
						}
					}
				}
				if (!loopFlag)  break;
				// The check can block on a user dialog, so it runs outside harmonyCS; binding code
				// that takes that lock is not held up meanwhile. On Cancel the item becomes Abort
				// and all its tasks become None, so it is not picked again.
				if (!engineProcess_check(temp, p)) {
					lock (harmonyCS) {
						HarmonyItem item = FindHarmonyItem(temp.name);
						if (item!=null) {
							item.State = HarmonyProcessState.Abort;
							foreach (var t in item.Data.Task)
							{
								t.State = HarmonyProcessState.None;
							}
						}
					}
					continue;
				}
				//
				if (!EngineRunning) {
					EngineRunning = true;
					Messenger.Default.Send<HarmonyEngineId>(HarmonyEngineId.InformProcessChanged);
				}
				// The core reports progress back through the delegates set on p above: engineLog,
				// engineReport, engineStatus and engineConfirm.
				Core.Process(p);
			}
			if (EngineRunning) {
				EngineRunning = false;
				Messenger.Default.Send<HarmonyEngineId>(HarmonyEngineId.InformProcessChanged);
			}
		}
	}

	// # when CHANGE destination folder, comfim requested
	void engineConfirm(FolderList folder, ConfirmationList confirmation)
	{
		// Forwards a confirmation request to the UI only when it holds at least one request.
		if (confirmation.NumberOfRequest>0) {
			dialog.ConfirmDialogParam p = default(dialog.ConfirmDialogParam);
			p.Folder = folder;
			p.Confirmation = confirmation;
			Messenger.Default.Send<dialog.ConfirmDialogParam>(p);
		}
	}

	// # core status message
	void engineStatus(HarmonyStatus Status)
	{
		Messenger.Default.Send<HarmonyStatus>(Status);
	}

	// # core log message
	void engineLog(	string harmony, string set,
					HarmonyLogType logType, int id, int line, string text )
	{
		LogRawTask(  harmony, set,   logType,   id,   text  );
	}

	// # core report message
	void engineReport(	string harmony, string set,
						HarmonyCoreResult result )
	{
		lock (harmonyCS) {
			HarmonyItem item;
			TaskData task = null;
			item = FindHarmonyItem(harmony);
			if (item==null)  return;
			if (set!=null) {
				task = item.Data.FindTask(set);
				if (task==null)  return;
			}
			if ((result==HarmonyCoreResult.Fatal)||(result==HarmonyCoreResult.Error)) {
				// failed
				if (set==null) {
					item.State = HarmonyProcessState.Error;
					Log( HarmonyLogType.Error, HarmonyLogFlag.Save1, "core.report.harmony.failed", harmony );
				} else {
					task.State = HarmonyProcessState.Error;
					Log( HarmonyLogType.Error, "core.report.task.failed", set );
				}
			}
			else if ((result==HarmonyCoreResult.Warning)||(result==HarmonyCoreResult.Success)) {
				// success
				if (set==null) {
					item.State = HarmonyProcessState.Done;
					Log( HarmonyLogType.Normal, HarmonyLogFlag.Save1, "core.report.harmony.success", harmony );
					DateTime dt = DateTime.Now;
					item.CompleteDate = dt;
					// Stores the completion time in binary form under the key that HarmonyLoad
					// reads back into CompleteDate.
					item.SmallData.Set( 3734832641u, dt.ToBinary() );
				} else {
					task.State = HarmonyProcessState.Done;
					Log( HarmonyLogType.Normal, "core.report.task.success", set );
				}
			}
			else if (result==HarmonyCoreResult.Abort) {
				// abort
				if (set==null) {
					item.State = HarmonyProcessState.Abort;
					Log( HarmonyLogType.Normal, "core.report.harmony.abort", harmony );
				} else {
					task.State = HarmonyProcessState.Abort;
				}
			}
			else if (result==HarmonyCoreResult.None) {
				// no actual job
				if (set==null) {
					item.State = HarmonyProcessState.None;
				} else {
					task.State = HarmonyProcessState.None;
				}
			}
		}
	}

	// # before engine start
	bool engineProcess_check(HarmonyEngineTemp temp, HarmonyCoreProcess p)
	{
		// ## check for destination folder existance
		if (temp.destCheckView.Count>0) {
			// ### confirm dialog
			StringBuilder message = new StringBuilder();
			foreach (var folder in temp.destCheckView)
			{
				message.Append( folder );
				message.AppendLine();
			}
			// The message lists each non-empty destination folder on its own line, followed by the
			// localized question.
			message.Append(  gl.c4["dialog.confirm.new.destfolder"]  );
			DialogosParam	param = new DialogosParam();
			param.Message = message.ToString();
			param.Button = MessageBoxButton.OKCancel;
			param.Image = MessageBoxImage.Exclamation;
			param.TCS = new TaskCompletionSource<MessageBoxResult>();
			Messenger.Default.Send<DialogosParam>(param);
			// Blocks the worker until the UI completes the TaskCompletionSource. Only Cancel
			// aborts; any other result continues.
			if (param.TCS.Task.Result==MessageBoxResult.Cancel)  return false;
		}
		// ## check for copy or move destination in other harmony item
		lock (harmonyCS) {
			HarmonyItem item = FindHarmonyItem(temp.name);
			if (item!=null) {
				// Records this run's destinations. On the next run of the item, prepare loads this
				// list, and those folders no longer raise the dialog.
				item.SmallData.Set( 3302581699u, temp.destCheckNext.ToList() );
			}
		}
		//
		return true;
	}

	//
	void engineProcess_prepare(HarmonyEngineTemp temp, HarmonyCoreProcess p, HarmonyItem item)
	{
		temp.name = item.Name;
		{
			// ## Xml
			var xml = Saver.DataToXml(item.Data);
			p.Xml = xml.OuterXml;
		}
		{
			// ## HarmonyName
			p.HarmonyName = item.Name;
		}
		{
			// ## order (this is optional)
			if (item.Data.Task.All( d=>(d.State==HarmonyProcessState.Waiting) )) {
				// A null SetName runs every task. When only some tasks are Waiting, their names
				// are listed instead. For example, with tasks A (Waiting) and B (Done), SetName
				// becomes ["A"].
				p.SetName = null;
			} else {
				if (p.SetName==null) {
					// p is reused for every item, so an existing list is cleared rather than
					// replaced.
					p.SetName = new List<string>();
				} else {
					p.SetName.Clear();
				}
				foreach (var d in item.Data.Task) {
					if (d.State==HarmonyProcessState.Waiting) {
						p.SetName.Add(d.Name);
					}
				}
			}
		}
		{
			// ## State
			item.State = HarmonyProcessState.Working;
			foreach (var d in item.Data.Task)
			{
				if (d.State==HarmonyProcessState.Waiting) {
					d.State = HarmonyProcessState.Working;
				}
			}
		}
		{
			// ## check for life or die
			temp.destCheckView.Clear();
			temp.destCheckLower.Clear();
			temp.destCheckNext.Clear();
			List<string>		check_lower;
			// Starts from the destinations saved after this item's last confirmed run, so folders
			// that this item fills itself do not trigger the dialog.
			if (item.SmallData.Get(3302581699u, out check_lower)) {
				foreach (var i in check_lower)
				{
					temp.destCheckLower.Add(i);
				}
			}
			foreach (var d in item.Data.Task)
			{
				string dfolder = d.GetDestinationFolder();
				if (dfolder!=null) {
					// Comparisons are case-insensitive through ToLower, since the same folder may
					// be written with different casing.
					string lower = dfolder.ToLower();
					temp.destCheckNext.Add(lower);
					if (d.TaskType==HarmonyTaskType.sync) {
						if (temp.destCheckLower.Contains(lower)) {
							// other Harmony will be filled
						} else {
							// check if destination folder exists
							try {
								// Only sync tasks whose destination already has entries ask for
								// confirmation. A missing or unreadable folder throws and is
								// skipped, so it raises no dialog.
								if (Directory.EnumerateFileSystemEntries(dfolder).Any()) {
									temp.destCheckView.Add(dfolder);
									// Marks the folder as seen so that another task in this item
									// with the same destination adds no second line.
									temp.destCheckLower.Add(lower);
								}
							} catch {
							}
						}
					}
				}
				//
			}
			//
		}
	}

	//--------------------------------------
	public void Start()
	{
		// The task is created only once. Start after Exit and Wait, which reset engineTask, builds
		// a new worker.
		if (Loader!=null)  Loader.Start();
		//
		Updater.Start();
		//
		if (engineTask==null) {
			engineCore.Initialize();
			engineTask = new Task( ()=>{
				engineProcess();
			} );
			engineTask.Start();
		}
	}

	//--------------------------------------
	public void Exit()
	{
		//
		engineCore.Terminate = true;
		//
		if (Loader!=null)  Loader.Stop();
		//
		Updater.Stop();
	}
	/// <summary>
	/// Wakes the worker so that it sees Terminate, waits for it to finish, and then waits for any
	/// pending save.
	/// </summary>
	public void Wait()
	{
		if (engineTask!=null) {
			engineEvent.Set();
			engineTask.Wait();
			engineTask = null;
		}
		//
		if (Saver!=null)  Saver.Wait();
	}

	//--------------------------------------
	public void Load()
	{
		// passcode
		try {
			// Reads the pass code from the current user's registry, creating a random one on first
			// run. Any failure leaves PassCode at its current value.
			RegistryKey		rk = Registry.CurrentUser.CreateSubKey("Software\\oblera\\harmony");
			object			pc = rk.GetValue("PassCode");
			if (pc==null) {
				var rv = new byte[4];
				RNGProvider.GetBytes(rv);
				PassCode = BitConverter.ToUInt32(rv, 0);
				// A DWORD is stored as a signed int, so the uint is cast unchecked. For example,
				// 0xFFFFFFFF is stored as -1 and cast back to 4294967295 on read.
				rk.SetValue("PassCode", unchecked((int)PassCode), RegistryValueKind.DWord);
			} else {
				PassCode = (uint)Convert.ToInt32(pc);
			}
			rk.Close();
		} catch {}
		// log
		LoadLog();
	}
	public void Reload()
	{
		if (Loader!=null)  Loader.Reload();
	}

	//--------------------------------------
	public void LoadLog()
	{
		// A missing stream leaves the log unchanged. A stream that fails to read is ignored.
		try {
			MemoryStream ms = gl.stream.Get("HarmonyLog");
			if (ms!=null) {
				var ie = Serializer.Deserialize<IEnumerable<HarmonyEngineLog>>(ms);
				lock (harmonyLogCS) {
					harmonyLog.Clear();
					foreach (var log in ie)
					{
						// Loaded entries lose Save1 so that the next SaveLog does not write them
						// again.
						if (log.Flag==HarmonyLogFlag.Save1)  log.Flag = HarmonyLogFlag.None;
						harmonyLog.Add( log.Clone() );
					}
				}
			}
		} catch {}
	}

	/// <summary>
	/// Task-level entries go through the deferred log instead of straight into harmonyLog. Debug
	/// entries are dropped here.
	/// </summary>
	public void LogRawTask(	string harmony,
							string set,
							HarmonyLogType logType, int id, string text )
	{
		if (logType==HarmonyLogType.Debug)  return;
		DeferredLog.LogTask( harmony, set, logType, id, text );
	}
	public void LogRawTask(	string harmony,
							string set,
							string text )
	{
		LogRawTask(	harmony, set,
					HarmonyLogType.Normal, 0, text );
	}

	public void LogTask(	string harmony,
							string set,
							string c4name )
	{
		LogRawTask(	harmony, set,
					HarmonyLogType.Normal, 0, gl.c4[c4name] );
	}
	public void LogTask(	string harmony,
							string set,
							HarmonyLogType logType, string c4name )
	{
		LogRawTask(	harmony, set,
					logType, 0, gl.c4[c4name] );
	}
	
	/// <summary>
	/// The timestamp is taken before the UI dispatch, so an entry keeps the time of the call and
	/// not the time it was added.
	/// </summary>
	public void LogRaw(	HarmonyLogType logType, HarmonyLogFlag flag, string text)
	{
		DateTime	date = DateTime.Now;
		//
		if (logType==HarmonyLogType.Debug)  return;
		//
		if ((flag & HarmonyLogFlag.Show1)!=0) {
			if (harmonyLogShow1.Contains(text))  return;
			harmonyLogShow1.Add(text);
		}
		//
		if (logType==HarmonyLogType.Debug) {
			gl.Debug(text);
		} else {
			gl.Info(text);
		}
		// The list is changed on the UI thread. Trimming removes from the front. For example, with
		// a cap of 100 and 101 entries, the loop runs once and removes the oldest.
		DispatcherHelper.CheckBeginInvokeOnUI( ()=>{
			lock (harmonyLogCS) {
				// process log
				harmonyLog.Add(   new HarmonyEngineLog(null,null, logType,0, flag,date, text)   );
				// log trim
				for (int d = harmonyLog.Count - MaxHarmonyLog; d>0; d--) {
					harmonyLog.RemoveAt(0);
				}
			}
			// inform GUI log area to auto scroll
			Messenger.Default.Send<HarmonyEngineId>(HarmonyEngineId.ScrollLog);
		});
	}

	public void LogDebug(string text)
	{
		LogRaw(	HarmonyLogType.Debug, text	);
	}
	public void LogRaw(string text)
	{
		LogRaw(	HarmonyLogType.Normal, HarmonyLogFlag.None, text	);
	}
	public void LogRaw(HarmonyLogType logType, string text)
	{
		LogRaw(	logType, HarmonyLogFlag.None, text	);
	}
	/// <summary>
	/// Each Log overload looks up the localized text by key in gl.c4, formats it with any
	/// arguments, and passes it to LogRaw.
	/// </summary>
	public void Log(string c4name)
	{
		LogRaw(	HarmonyLogType.Normal, HarmonyLogFlag.None, gl.c4[c4name]	);
	}
	public void Log(HarmonyLogType logType, string c4name)
	{
		LogRaw(	logType, HarmonyLogFlag.None, gl.c4[c4name]	);
	}
	public void Log(HarmonyLogType logType, HarmonyLogFlag flag, string c4name)
	{
		LogRaw(	logType, flag, gl.c4[c4name]	);
	}
	public void Log(string c4name, object arg0)
	{
		LogRaw(	HarmonyLogType.Normal, HarmonyLogFlag.None, string.Format(gl.c4[c4name], arg0)   );
	}
	public void Log(string c4name, object arg0, object arg1)
	{
		LogRaw(	HarmonyLogType.Normal, HarmonyLogFlag.None, string.Format(gl.c4[c4name], arg0,arg1)   );
	}
	public void Log(string c4name, object arg0, object arg1, object arg2)
	{
		LogRaw(	HarmonyLogType.Normal, HarmonyLogFlag.None, string.Format(gl.c4[c4name], arg0,arg1,arg2)   );
	}
	public void Log(string c4name, object[] arg)
	{
		LogRaw(	HarmonyLogType.Normal, HarmonyLogFlag.None, string.Format(gl.c4[c4name], arg)   );
	}
	public void Log(HarmonyLogType logType, string c4name, object arg0)
	{
		LogRaw(	logType, HarmonyLogFlag.None, string.Format(gl.c4[c4name], arg0)   );
	}
	public void Log(HarmonyLogType logType, string c4name, object arg0, object arg1)
	{
		LogRaw(	logType, HarmonyLogFlag.None, string.Format(gl.c4[c4name], arg0,arg1)   );
	}
	public void Log(HarmonyLogType logType, string c4name, object arg0, object arg1, object arg2)
	{
		LogRaw(	logType, HarmonyLogFlag.None, string.Format(gl.c4[c4name], arg0,arg1,arg2)   );
	}
	public void Log(HarmonyLogType logType, string c4name, object[] arg)
	{
		LogRaw(	logType, HarmonyLogFlag.None, string.Format(gl.c4[c4name], arg)   );
	}
	public void Log(HarmonyLogType logType, HarmonyLogFlag flag, string c4name, object arg0)
	{
		LogRaw(	logType, flag, string.Format(gl.c4[c4name], arg0)   );
	}
	public void Log(HarmonyLogType logType, HarmonyLogFlag flag, string c4name, object arg0, object arg1)
	{
		LogRaw(	logType, flag, string.Format(gl.c4[c4name], arg0,arg1)   );
	}
	public void Log(HarmonyLogType logType, HarmonyLogFlag flag, string c4name, object arg0, object arg1, object arg2)
	{
		LogRaw(	logType, flag, string.Format(gl.c4[c4name], arg0,arg1,arg2)   );
	}
	public void Log(HarmonyLogType logType, HarmonyLogFlag flag, string c4name, object[] arg)
	{
		LogRaw(	logType, flag, string.Format(gl.c4[c4name], arg)   );
	}

	//--------------------------------------
	// return: 0==success, 1==name conflict, 2==over limit, 3==internal error
	public int HarmonyAdd(string name)
	{
		lock (harmonyCS) {
			if (CheckHarmonyItem(name))  return 1;
			if (harmonyItem.Count>=MaxHarmony)  return 2;
			HarmonyItem item = new HarmonyItem(name);
			item.Data = new HarmonyData();
			item.Data.Name = name;
			harmonyItem.Add(item);
			item.Data.UpdateTimeNow();
		}
		Messenger.Default.Send<HarmonyEngineId>(HarmonyEngineId.InformHarmonyAdded);
		//
		Log("log.harmony.add", name);
		//
		return 0;
	}
	/// <summary>
	/// Returns 3 if the source item is missing, then 1 or 2 as in HarmonyAdd. The copy is made by
	/// cloning the whole item, tasks included.
	/// </summary>
	public int HarmonyCopy(string basename, string name)
	{
		lock (harmonyCS) {
			HarmonyItem bfound = FindHarmonyItem(basename);
			if (bfound==null)  return 3;
			if (CheckHarmonyItem(name))  return 1;
			if (harmonyItem.Count>=MaxHarmony)  return 2;
			HarmonyItem item = bfound.Clone();
			item.Name = name;
			item.Data.Name = name;
			harmonyItem.Add(item);
			/* ClonedTask no need to call cs_TaskCopy */
		}
		Messenger.Default.Send<HarmonyEngineId>(HarmonyEngineId.InformHarmonyAdded);
		//
		Log("log.harmony.copy", name);
		//
		return 0;
	}
	/// <summary>
	/// Renames the item in memory first, then moves its file. If the move fails and the old file
	/// still exists, both names are restored and an error is logged. If no old file exists, the new
	/// name stays.
	/// </summary>
	public void HarmonyRename(string basename, string newname)
	{
		lock (harmonyCS) {
			HarmonyItem bfound = FindHarmonyItem(basename);
			if (bfound==null)  return;
			// A rename to an existing name is silently ignored. A file that exists and cannot be
			// moved keeps its name, and so does the item, so no stale file loads beside it.
			if (FindHarmonyItem(newname)!=null)  return;
			//
			bfound.Name = newname;
			bfound.Data.Name = newname;
			bfound.Data.UpdateTimeNow();
			//
			string oldpath = Path.Combine(Param.HarmonyFolder, basename)+".harmony";
			try {
				string newpath = Path.Combine(Param.HarmonyFolder, newname)+".harmony";
				File.Move( oldpath, newpath );
			} catch {
				if (File.Exists(oldpath)) {
					bfound.Name = basename;
					bfound.Data.Name = basename;
					Log(HarmonyLogType.Error, "core.error.rename.file", basename);
				}
			}
		}
	}
	//
	public void HarmonyDelete(List<string> name)
	{
		lock (harmonyCS) {
			foreach (var v in name)
			{
				for (int a = 0; a < harmonyItem.Count; a++)
				{
					if (harmonyItem[a].Name==v) {
						harmonyItem[a].Dispose();
						harmonyItem.RemoveAt(a);
						//
						try {
							File.Delete(  Path.Combine(gl.he.Param.HarmonyFolder,(v+".harmony"))  );
						} catch {
						}
						//
						gl.he.Log("log.harmony.delete", v);
						break;
					}
				}
			}
		}
	}
	/// <summary>
	/// Resets an existing item to empty data with the same name. An unknown name does nothing.
	/// </summary>
	public void HarmonyInit(string name)
	{
		lock (harmonyCS) {
			HarmonyItem item = FindHarmonyItem(name);
			if (item!=null) {
				item.Clear();
				//
				item.Name = name;
				item.Data = new HarmonyData();
				item.Data.Name = name;
				item.Data.UpdateTimeNow();
				//
				Log("log.harmony.init", name);
			}
		}
	}
	/// <summary>
	/// Adds or refreshes an item from loaded data. A new name is dropped silently when MaxHarmony
	/// is reached. Only a refresh of an existing item sends the reload notice and logs it, but both
	/// cases send InformHarmonyAdded.
	/// </summary>
	public void HarmonyLoad(string name, HarmonyData data)
	{
		bool old_flag = false;
		lock (harmonyCS) {
			HarmonyItem item = FindHarmonyItem(name);
			if (item==null) {
				if (harmonyItem.Count>=MaxHarmony)  return;
				item = new HarmonyItem(name);
				harmonyItem.Add(item);
			} else {
				old_flag = true;
			}
			// smalldata
			item.SmallData.Get(item.Name,out item.index);
			long l;
			if (item.SmallData.Get(3734832641u, out l))  item.CompleteDate = DateTime.FromBinary(l);
			// others
			item.Description = data.Description;
			item.Data = data;
			if (old_flag) {
				Messenger.Default.Send<HarmonyEngineId>(HarmonyEngineId.NotifyHarmonyItemReloaded);
				Log("log.harmony.load", item.Name);
			}
		}
		//
		Messenger.Default.Send<HarmonyEngineId>(HarmonyEngineId.InformHarmonyAdded);
	}
	//
	public void SortByIndex()
	{
		lock (harmonyCS) {
			// Orders items by ascending index. The comparison subtracts one index from the other.
			tool.Sort(harmonyItem, (a,b)=>( a.index-b.index ));
		}
	}

	//--------------------------------------
	public string cs_GetTaskNewName(HarmonyData data, string basename)
	{
		string	name = "";
		if (data==null)  throw new InvalidDataException();
		//
		if (basename==null) {
			for (int a = 1; a <= HarmonyConst.MaxTask; a++)
			{
				name = "Task " + a.ToString();
				if (cs_CheckTaskName(data, name))  return name;
			}
			return name;
		}
		else {
			string	basename_copy = basename+" copy";
			if (cs_CheckTaskName(data, basename_copy))  return basename_copy;
			basename_copy += " ";
			for (int a = 2; a <= HarmonyConst.MaxTask; a++)
			{
				name = basename_copy + a.ToString();
				if (cs_CheckTaskName(data, name))  return name;
			}
			return name;
		}
	}
	public bool cs_CheckTaskName(HarmonyData data, string name)
	{
		if (data==null)  throw new InvalidDataException();
		return (data.FindTask(name)==null);
	}
	/// <summary>
	/// Sets d to null and adds nothing when the name already exists or the item holds MaxTask
	/// tasks.
	/// </summary>
	public void cs_TaskAdd(HarmonyData data, string name, out TaskData d)
	{
		d = null;
		if (data.FindTask(name)!=null)  return;
		if (data.Task.Count>=MaxTask)  return;
		d = new TaskData();
		d.Name = name;
		d.UpdateFlag = false;
		data.Task.Add(d);
		data.UpdateTimeNow();
		Messenger.Default.Send<HarmonyEngineId>(HarmonyEngineId.InformTaskAdded);
		//
		Log("log.task.add", name);
	}
	/// <summary>
	/// Like cs_TaskAdd, but clones the settings of the task named basename. d stays null if that
	/// task is missing.
	/// </summary>
	public void cs_TaskCopy(HarmonyData data, string basename, string name, out TaskData d)
	{
		d = null;
		TaskData bfound = data.FindTask(basename);
		if (bfound==null)  return;
		if (data.FindTask(name)!=null)  return;
		if (data.Task.Count>=MaxTask)  return;
		d = bfound.Clone();
		d.Name = name;
		d.UpdateFlag = false;
		data.Task.Add(d);
		data.UpdateTimeNow();
		Messenger.Default.Send<HarmonyEngineId>(HarmonyEngineId.InformTaskAdded);
		//
		Log("log.task.copy", name);
	}
	/// <summary>
	/// Does nothing if the source is missing or the new name is taken.
	/// </summary>
	public void cs_taskRename(HarmonyData data, string basename, string newname)
	{
		TaskData bfound = data.FindTask(basename);
		if (bfound==null)  return;
		if (data.FindTask(newname)!=null)  return;
		bfound.Name = newname;
		bfound.UpdateFlag = false;
		data.UpdateTimeNow();
	}
	/// <summary>
	/// Removes the first task matching each name. The update time is refreshed even when nothing
	/// was removed.
	/// </summary>
	public void cs_taskDelete(HarmonyData data, List<string> name)
	{
		foreach (var v in name)
		{
			for (int a = 0; a < data.Task.Count; a++)
			{
				if (data.Task[a].Name==v) {
					data.Task.RemoveAt(a);
					gl.he.Log("log.task.delete", v);
					break;
				}
			}
		}
		data.UpdateTimeNow();
	}

	//--------------------------------------
	public string GetHarmonyNewName(string basename)
	{
		string	name = "";
		//
		if (basename==null) {
			for (int a = 1; a <= HarmonyConst.MaxHarmony; a++)
			{
				name = "New Harmony " + a.ToString();
				if (CheckHarmonyName(name))  return name;
			}
			return name;
		}
		else {
			string		basename_copy = basename+" copy";
			if (CheckHarmonyName(basename_copy))  return basename_copy;
			basename_copy += " ";
			for (int a = 2; a <= HarmonyConst.MaxHarmony; a++)
			{
				name = basename_copy + a.ToString();
				if (CheckHarmonyName(name))  return name;
			}
			return name;
		}
	}
	/// <summary>
	/// A name is free only when no .harmony file with that name exists in the folder and no item
	/// uses it. The file check runs outside the lock.
	/// </summary>
	public bool CheckHarmonyName(string name)
	{
		bool flag;
		flag = File.Exists(Path.Combine(Param.HarmonyFolder,name)+".harmony");
		if (flag)  return false;
		lock (harmonyCS) {
			flag = harmonyItem.Any( x=>(x.Name==name) );
		}
		if (flag)  return false;
		return true;
	}

	//--------------------------------------
}
}

#endregion
