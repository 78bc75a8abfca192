/*
 * Bookkeeping and view-model types for a folder synchronisation run. FileList holds scanned
 * entries keyed by folder id and lowercased filename and links them into parent/child/sibling
 * trees, and FolderList maps folder paths to those numeric ids. ConfirmationList copies the
 * entries that need a copy or delete confirmation into a pending queue and moves them to a replied
 * queue as answers arrive. GetReply then hands the answers out one at a time, with every queue
 * operation under one lock. HarmonyItem, HarmonyData and TaskData are MvvmLight observables for
 * WPF binding: each HarmonyItem owns its own NLog file target, and HarmonyData and TaskData set an
 * UpdateFlag when persisted settings change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Xml.Linq;

using NLog;

using kid;
using kid.text;
using kid.serial;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.CommandWpf;

namespace harmony
{
	/// <summary>
	/// Groups the three Yes kinds and the three No kinds of ConfirmationListReply; None and Abort
	/// count as neither.
	/// </summary>
	internal static class Extensions
	{
		public static bool IsAffirmative( this ConfirmationListReply reply )
		{
			if ( reply == ConfirmationListReply.Yes || reply == ConfirmationListReply.YesFolder || reply == ConfirmationListReply.YesAll ) {
				return true;
			}
			return false;
		}
		public static bool IsNegative( this ConfirmationListReply reply )
		{
			if ( reply == ConfirmationListReply.No || reply == ConfirmationListReply.NoFolder || reply == ConfirmationListReply.NoAll ) {
				return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Detached copy of a FileListItem shown to the user, linked into its own tree of confirmation
	/// items. A non-null requestingListNode or replyedListNode means the item currently sits in
	/// that ConfirmationList queue, and the stored node lets it be removed without a search.
	/// </summary>
	public class ConfirmationListItem
	{
		public FileListItem item;
		public ConfirmationListReply reply;
		public ConfirmationListItem parent;
		public ConfirmationListItem sibling;
		public ConfirmationListItem child;
		public LinkedListNode<ConfirmationListItem> requestingListNode;
		public LinkedListNode<ConfirmationListItem> replyedListNode;
		public ConfirmationListItem( FileListItem item, ConfirmationListItem parent )
		{
			// Clone is a MemberwiseClone, so the copy's tree links would still point into the
			// FileList tree; clearing them leaves only the confirmation tree links below.
			this.item = (FileListItem)item.Clone();
			this.item.parent = null;
			this.item.sibling = null;
			this.item.child = null;
			this.parent = parent;
			// New children are pushed at the head of the parent's child chain, so siblings run
			// newest first: adding A then B under P gives P.child = B and B.sibling = A.
			if ( this.parent != null ) {
				sibling = this.parent.child;
				this.parent.child = this;
			}
			reply = ConfirmationListReply.None;
		}
		public bool IsYes()
		{
			if ( reply == ConfirmationListReply.Yes || reply == ConfirmationListReply.YesFolder || reply == ConfirmationListReply.YesAll ) {
				return true;
			}
			return false;
		}
	}
	/// <summary>
	/// Every collection here is read and written only under cs. abortFlag is set without the lock
	/// and checked first by GetReply.
	/// </summary>
	public class ConfirmationList
	{
		private bool abortFlag;
		private Dictionary<FileListKey, ConfirmationListItem> confirmationList;
		private LinkedList<ConfirmationListItem> requestingList;
		private LinkedList<ConfirmationListItem> replyedList;
		public int NumberOfRequest { get { return requestingList.Count; } }
		private object cs = new object();
		public ConfirmationList()
		{
			confirmationList = new Dictionary<FileListKey, ConfirmationListItem>();
			requestingList = new LinkedList<ConfirmationListItem>();
			replyedList = new LinkedList<ConfirmationListItem>();
		}
		public void Clear()
		{
			lock ( cs ) {
				confirmationList.Clear();
				requestingList.Clear();
				replyedList.Clear();
				abortFlag = false;
			} // lock
		}

		/// <summary>
		/// Registers entries whose key has a null filename without queuing them, so that Request
		/// can attach confirmation items under them. A parent is found only if it was registered
		/// earlier in scanList order; otherwise the entry becomes a root. A second call without
		/// Clear would hit Dictionary.Add with an existing key and throw.
		/// </summary>
		public void Prepare( FolderList folderList, FileList fileList )
		{
			lock ( cs ) {
				foreach ( var item in fileList.scanList.Where( a => a.key.filename == null ) ) {
					ConfirmationListItem parent = null;
					if ( item.parent != null ) {
						confirmationList.TryGetValue( item.parent.key, out parent );
					}
					var newItem = new ConfirmationListItem( item, parent );
					confirmationList.Add( item.key, newItem );
				}
			} // lock
		}

		/// <summary>
		/// Queues each CopyConfirm or DeleteConfirm entry whose key is not yet known. Keys already
		/// added by Prepare or an earlier Request are skipped, so repeated calls queue only new
		/// questions. Returns true if at least one question was added.
		/// </summary>
		public bool Request( FolderList folderList, FileList fileList )
		{
			bool added = false;
			lock ( cs ) {
				foreach ( var item in fileList.scanList.Where( a => a.task == FileListTask.CopyConfirm || a.task == FileListTask.DeleteConfirm ) ) {
					ConfirmationListItem newItem = null;
					if ( !confirmationList.TryGetValue( item.key, out newItem ) ) {
						ConfirmationListItem parent = null;
						if ( item.parent != null ) {
							confirmationList.TryGetValue( item.parent.key, out parent );
						}
						newItem = new ConfirmationListItem( item, parent );
						confirmationList.Add( item.key, newItem );

						newItem.requestingListNode = requestingList.AddLast( newItem );
						added = true;
					}
				}
			} // lock
			return added;
		}

		/// <summary>
		/// Abort only raises the flag, and an unknown key is ignored. Yes or No answers one item,
		/// the Folder kinds answer the item with its siblings and all their descendants, and the
		/// All kinds answer every queued item. Only items whose task equals the answered item's
		/// task change, so YesAll on a copy question leaves delete questions pending.
		/// </summary>
		public void Reply( FileListKey key, ConfirmationListReply reply )
		{
			if ( reply == ConfirmationListReply.Abort ) {
				abortFlag = true;
				return;
			}
			lock ( cs ) {
				ConfirmationListItem item;
				confirmationList.TryGetValue( key, out item );
				if ( item == null ) {
					return;
				}
				FileListTask task = item.item.task;
				if ( reply == ConfirmationListReply.Yes || reply == ConfirmationListReply.No ) {
					_reply( task, item, reply );
					return;
				}
				ConfirmationListItem cfi;
				// Starting at parent.child walks the whole sibling chain, the answered item
				// included. A root item has no sibling link, so only it and its subtree are
				// answered.
				if ( reply == ConfirmationListReply.YesFolder || reply == ConfirmationListReply.NoFolder ) {
					if ( item.parent == null ) {
						cfi = item;
					} else {
						cfi = item.parent.child;
					}
					for ( /*初期化済み*/; cfi != null; cfi = cfi.sibling ) {
						_replyFolder( task, cfi, reply );
					}
					return;
				}
				if ( reply == ConfirmationListReply.YesAll || reply == ConfirmationListReply.NoAll ) {
					// Next is read before _reply runs, because _reply removes the node from
					// requestingList and a removed node no longer reports a Next.
					for ( var requestingListNode = requestingList.First; requestingListNode != null; ) {
						var nextNode = requestingListNode.Next;
						 _reply( task, requestingListNode.Value, reply );
						requestingListNode = nextNode;
					}
					return;
				}
			} // lock
		}
		/// <summary>
		/// Moves an item from the pending queue to the replied queue only if it is still pending
		/// and its task matches. Items already answered, or never queued such as those added by
		/// Prepare, are left alone. The replyedListNode check keeps an item from entering the
		/// replied queue twice.
		/// </summary>
		private void _reply( FileListTask task, ConfirmationListItem item, ConfirmationListReply reply )
		{
			if ( item.requestingListNode != null && item.item.task == task ) {
				item.reply = reply;
				requestingList.Remove( item.requestingListNode );
				item.requestingListNode = null;
				if ( item.replyedListNode == null ) {
					item.replyedListNode = replyedList.AddLast( item );
				}
			}
		}
		/// <summary>
		/// Same move as _reply without the task check, so ReplyAll answers copy and delete
		/// questions alike.
		/// </summary>
		private void _replyAll( ConfirmationListItem item, ConfirmationListReply reply )
		{
			if ( item.requestingListNode != null ) {
				item.reply = reply;
				requestingList.Remove( item.requestingListNode );
				item.requestingListNode = null;
				if ( item.replyedListNode == null ) {
					item.replyedListNode = replyedList.AddLast( item );
				}
			}
		}
		/// <summary>
		/// Depth-first: answers the item, then recurses through each child's sibling chain.
		/// </summary>
		private void _replyFolder( FileListTask task, ConfirmationListItem item, ConfirmationListReply reply )
		{
			_reply( task, item, reply );
			{
				ConfirmationListItem cfi;
				for ( cfi = item.child; cfi != null; cfi = cfi.sibling ) {
					_replyFolder( task, cfi, reply );
				}
			}
		}
		/// <summary>
		/// None is ignored. Any other reply except Abort answers every pending question, whatever
		/// its task.
		/// </summary>
		public void ReplyAll( ConfirmationListReply reply )
		{
			if ( reply == ConfirmationListReply.None ) {
				return;
			}
			if ( reply == ConfirmationListReply.Abort ) {
				abortFlag = true;
				return;
			}
			lock ( cs ) {
				for ( var requestingListNode = requestingList.First; requestingListNode != null; ) {
					var nextNode = requestingListNode.Next;
					_replyAll( requestingListNode.Value, reply );
					requestingListNode = nextNode;
				}
			}
		}

		public void Abort()
		{
			abortFlag = true;
		}
		/// <summary>
		/// Returns one answered item per call in reply order, removing it; Requesting means
		/// questions are still open, Complete means nothing is pending. key and reply are reset first
		/// so callers see empty values on every result but Replyed.
		/// </summary>
		public ConfirmationListState GetReply( out FileListKey key, out ConfirmationListReply reply )
		{
			key.folder_id = 0;
			key.filename = null;
			reply = ConfirmationListReply.None;

			lock ( cs ) {
				// Abort wins over queued answers; they are not handed out until Clear resets the
				// flag.
				if ( abortFlag ) {
					return ConfirmationListState.Abort;
				}
				if ( replyedList.Count > 0 ) {
					var node = replyedList.First;
					var item = node.Value;
					// Removing the node here means each answer is reported exactly once.
					replyedList.Remove( node );
					key = item.item.key;
					reply = item.reply;
					return ConfirmationListState.Replyed;
				}
				if ( requestingList.Count > 0 ) {
					return ConfirmationListState.Requesting;
				}

			} // lock

			// Complete is reached only when neither queue holds anything.
			return ConfirmationListState.Complete;
		}

		/// <summary>
		/// Returns a copy of the oldest pending question, or null if there is none. The question
		/// stays queued and leaves the queue only through Reply or ReplyAll.
		/// </summary>
		public void GetRequest( out FileListItem item )
		{
			item = null;
			lock ( cs ) {
				if ( requestingList.Count > 0 ) {
					var node = requestingList.First;
					item = (FileListItem)node.Value.item.Clone();
				}
			} // lock
		}
	}

	/// <summary>
	/// Node of the scan tree; children are linked newest first, the same way as in
	/// ConfirmationListItem.
	/// </summary>
	public class FileListItem : ICloneable
	{
		public FileListKey key;
		public FileListItem parent;
		public FileListItem sibling;
		public FileListItem child;
		public string original_filename;
		public FileListTask task;
		public uint source_id;
		public string set_name;
		public HarmonyState state;
		public FileListItem( FileListKey key, FileListItem parent )
		{
			this.key = key;
			this.parent = parent;
			if ( this.parent != null ) {
				sibling = this.parent.child;
				this.parent.child = this;
			}
		}
		public void Initialize( string filename, uint sourceId, string setName, HarmonyState state )
		{
			this.original_filename = filename;
			this.source_id = sourceId;
			this.set_name = setName;
			this.state = state;
		}
		/// <summary>
		/// Shallow copy: the key, the strings and the tree links are shared with the original.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}
	}
	/// <summary>
	/// fileList gives lookup by key, and scanList keeps creation order for ConfirmationList.Prepare
	/// and Request. Neither collection is locked here.
	/// </summary>
	public class FileList
	{
		public Dictionary<FileListKey, FileListItem> fileList;
		public List<FileListItem> scanList;
		public FileList()
		{
			fileList = new Dictionary<FileListKey, FileListItem>();
			scanList = new List<FileListItem>();
		}
		public void Clear()
		{
			fileList.Clear();
			scanList.Clear();
		}
		/// <summary>
		/// The filename is lowercased so that lookups ignore case; a null filename stays null,
		/// which is the form Prepare selects.
		/// </summary>
		public FileListKey GetKey( uint destId, string filename )
		{
			return new FileListKey( destId, filename?.ToLower() );
		}
		public FileListItem GetItem( FileListKey key )
		{
			FileListItem item;
			fileList.TryGetValue( key, out item );
			return item;
		}
		public FileListItem CreateItem( FileListKey key, FileListItem parent, string filename, uint sourceId, string setName, HarmonyState state )
		{
			var item = new FileListItem( key, parent );
			// A duplicate key makes Add throw before scanList is touched.
			fileList.Add( key, item );
			scanList.Add( item );
			item.Initialize( filename, sourceId, setName, state );
			return item;
		}
	}
	/// <summary>
	/// Assigns ids from 0 in first-seen order, keyed on the lowercased path with a trailing
	/// backslash, while id_to_folder keeps the first casing seen. GetId("C:\Data") and then
	/// GetId("c:\data\") both return 0, and GetFolder(0) gives "C:\Data\".
	/// </summary>
	public class FolderList
	{
		private object cs;
		private Dictionary<string, uint> folder_to_id;
		private Dictionary<uint, string> id_to_folder;
		public FolderList()
		{
			cs = new object();
			folder_to_id = new Dictionary<string, uint>();
			id_to_folder = new Dictionary<uint, string>();
		}
		public string GetDestName( FileListItem item )
		{
			// Stored folders end in a backslash, so plain concatenation forms the full path. An
			// unknown id yields null, and the result is then just the filename.
			return GetFolder( item.key.folder_id ) + item.original_filename;
		}
		public string GetSourceName( FileListItem item )
		{
			return GetFolder( item.source_id ) + item.original_filename;
		}
		public uint GetId( string folder )
		{
			string f;
			if ( folder.EndsWith( "\\" ) ) {
				f = folder;
			} else {
				f = folder + "\\";
			}
			string l = f.ToLower();
			lock ( cs ) {
				uint id;
				if ( !folder_to_id.TryGetValue( l, out id ) ) {
					// Count works as the next id because entries are only ever removed all at
					// once; after Clear, ids restart at 0.
					id = (uint)folder_to_id.Count;
					folder_to_id.Add( l, id );
					id_to_folder.Add( id, f );
				}
				return id;
			} // lock
		}
		public string GetFolder( uint id )
		{
			lock ( cs ) {
				string folder;
				if ( id_to_folder.TryGetValue( id, out folder ) ) {
					return folder;
				}
				return null;
			} // lock
		}
		public void Clear()
		{
			lock ( cs ) {
				folder_to_id.Clear();
				id_to_folder.Clear();
			} // lock
		}
	}

	/// <summary>
	/// One-way converter from a process state to a display string from the gl.c4 table.
	/// WorkingError and Error share one text, and any other state uses the "none" text. A value
	/// that is not a HarmonyProcessState returns UnsetValue, so the binding falls back to its
	/// defaults.
	/// </summary>
	public class ProcessStateToStringConverter : IValueConverter
	{
		public object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
		{
			if ( value != null && value is HarmonyProcessState ) {
				switch ( (HarmonyProcessState)value ) {
				case HarmonyProcessState.Waiting:
					return gl.c4[ "harmonylist.state.waiting" ];
				case HarmonyProcessState.Working:
					return gl.c4[ "harmonylist.state.working" ];
				case HarmonyProcessState.Done:
					return gl.c4[ "harmonylist.state.done" ];
				case HarmonyProcessState.WorkingError:
				case HarmonyProcessState.Error:
					return gl.c4[ "harmonylist.state.error" ];
				case HarmonyProcessState.Abort:
					return gl.c4[ "harmonylist.state.abort" ];
				default:
					return gl.c4[ "harmonylist.state.none" ];
				}
			}
			return DependencyProperty.UnsetValue;
		}

		public object ConvertBack( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// HarmonyTaskランタイムデータ構造
	/// </summary>
	public class HarmonyItem : GalaSoft.MvvmLight.ObservableObject, IDisposable
	{
		// 選択state
		private int selection;
		public int Selection {
			get { return selection; }
			set { Set( ref selection, value ); }
		}

		// harmonyState
		private HarmonyProcessState state;
		public HarmonyProcessState State {
			get { return state; }
			set { Set( ref state, value ); }
		}

		private string name;
		public string Name {
			get { return name; }
			set { Set( ref name, kid.Extensions.Limit( value, HarmonyConst.MaxText ) ); }
		}

		private string description;
		public string Description {
			get { return description; }
			set { Set( ref description, kid.Extensions.Limit( value, HarmonyConst.MaxText ) ); }
		}

		public DateTime completeDate;
		public DateTime CompleteDate {
			get { return completeDate; }
			set { Set( ref completeDate, value ); }
		}

		public HarmonyData Data { get; set; }

		public NLog.Logger nlogger;
		public ObservableCollection<HarmonyEngineLog> taskLog { get; private set; }
		private NLog.Config.LoggingRule nrule;
		public SmallData SmallData { get; private set; }
		public int index = int.MaxValue;
		public HarmonyItem( string name )
		{
			Name = name;

			//
			// nlog
			//
			string loggerName = name + ".harmony";
			// Each item gets its own logger, file target and rule, keyed by name; Dispose removes
			// and closes the rule's target, whatever the item is named by then.
			string logTargetName = loggerName + ".log";
			nlogger = LogManager.GetLogger( loggerName );
			var fileTarget = new NLog.Targets.FileTarget() {
				Name = logTargetName,
				FileName = System.IO.Path.Combine( gl.he.Param.LogFolder, logTargetName ),
				Encoding = System.Text.Encoding.UTF8,
				DeleteOldFileOnStartup = false,
				ArchiveAboveSize = 1 * 1024 * 1024,
				MaxArchiveFiles = 2,
				Layout = "${message}"
			};
			NLog.LogManager.Configuration.AddTarget( fileTarget );
			nrule = new NLog.Config.LoggingRule( loggerName, LogLevel.Debug, fileTarget );
			NLog.LogManager.Configuration.LoggingRules.Add( nrule );
			NLog.LogManager.ReconfigExistingLoggers();

			//
			// taskLog
			//
			taskLog = new ObservableCollection<HarmonyEngineLog>();
			// Registers taskLog with WPF so a bound view can observe it while it is changed from
			// other threads.
			BindingOperations.EnableCollectionSynchronization( taskLog, new object() );

			//
			// SmallData
			//
			SmallData = new SmallData( HarmonyConst.MaxSmallData );
			// SmallData is restored from the stream stored under the item's name. A load failure
			// is only logged, and the item keeps the SmallData just constructed.
			var stream = gl.stream.Get( name );
			if ( stream != null ) {
				try {
					SmallData.Load( stream );
				} catch {
					gl.he.LogDebug( "SmallData load error." );
				}
			}
		}
		/// <summary>
		/// Building from Name repeats the full constructor, so the clone gets another logger rule,
		/// file target and SmallData load. Data is deep-copied and must not be null, while
		/// Selection, State, CompleteDate and the log entries are not carried over.
		/// </summary>
		public HarmonyItem Clone()
		{
			var item = new HarmonyItem( Name ) {
				Description = Description,
				Data = Data.Clone()
			};
			return item;
		}
		/// <summary>
		/// Resets the visible state only; the logger rule and file target stay registered until
		/// Dispose.
		/// </summary>
		public void Clear()
		{
			Selection = 0;
			Name = null;
			Description = null;
			State = HarmonyProcessState.None;
			CompleteDate = DateTime.MinValue;
			Data = null;
			taskLog.Clear();
		}
		public void Dispose()
		{
			// The rule was created with the single file target from the constructor, so Targets[0]
			// is that target.
			var target = nrule.Targets[0];
			NLog.LogManager.Configuration.LoggingRules.Remove( nrule );
			NLog.LogManager.Configuration.RemoveTarget( target.Name );
			target.Dispose();
		}
	}

	public class HarmonyData : GalaSoft.MvvmLight.ObservableObject
	{
		/// <summary>
		/// UpdateFlag marks unsaved edits to Name or Description. UpdateTimeNow clears it, and
		/// clones start with it false.
		/// </summary>
		public bool ErrorFlag;
		public bool UpdateFlag;

		public HarmonyData()
		{
			Task = new ObservableCollection<TaskData>();
			// Writers to Task elsewhere must lock gl.he.harmonyCS, the same object WPF uses to
			// guard the bound collection.
			BindingOperations.EnableCollectionSynchronization( Task, gl.he.harmonyCS );
		}
		public HarmonyData Clone()
		{
			var clone = (HarmonyData)this.MemberwiseClone();
			// MemberwiseClone would share the Task collection, so the clone gets a new one filled
			// with TaskData copies; otherwise edits to either object would show in both.
			clone.Task = new ObservableCollection<TaskData>();
			foreach ( var taskData in Task ) {
				clone.Task.Add( taskData.Clone() );
			}
			clone.UpdateFlag = false;
			return clone;
		}
		private string name;
		public string Name {
			get { return name; }
			set {
				// MvvmLight's Set returns true only when the value actually changes, so assigning
				// the same name does not mark the data as updated.
				if ( Set( ref name, value ) ) {
					UpdateFlag = true;
				}
			}
		}

		private string description;
		public string Description {
			get { return description; }
			set {
				if ( Set( ref description, value ) ) {
					UpdateFlag = true;
				}
			}
		}

		public DateTime UpdatedTime { get; set; }
		/// <summary>
		/// Stamps the save time and clears UpdateFlag, then writes a debug log line.
		/// </summary>
		public void UpdateTimeNow()
		{
			UpdatedTime = DateTime.Now;
			UpdateFlag = false;
			gl.he.LogDebug( Name + ": updated." );
		}

		public ObservableCollection<TaskData> Task { get; private set; }
		/// <summary>
		/// Matches names exactly and case-sensitively, and returns null when no task has the name.
		/// </summary>
		public TaskData FindTask( string name )
		{
			return Task.FirstOrDefault( x => x.Name == name );
		}
	}
	/// <summary>
	/// Task構造
	/// </summary>
	public class TaskData : GalaSoft.MvvmLight.ObservableObject
	{
		/// <summary>
		/// Set only by the persisted settings below; Selection and State changes do not touch it.
		/// </summary>
		public bool UpdateFlag;

		// 選択state
		private int selection;
		public int Selection {
			get { return selection; }
			set { Set( ref selection, value ); }
		}

		// task state
		private HarmonyProcessState state;
		public HarmonyProcessState State {
			get { return state; }
			set { Set( ref state, value ); }
		}
		private string name;
		public string Name {
			get { return name; }
			set {
				if ( Set( ref name, value ) ) {
					UpdateFlag = true;
				}
			}
		}
		private HarmonyTaskType taskType = HarmonyTaskType.sync;
		public HarmonyTaskType TaskType {
			get { return taskType; }
			set {
				if ( Set( ref taskType, value ) ) {
					UpdateFlag = true;
				}
			}
		}
		private string sourceFolder;
		public string SourceFolder {
			get { return sourceFolder; }
			set {
				// The value is passed through tool.TrimDoubleQuotesAndSpaceAndBackslash before Set
				// compares it, so UpdateFlag reflects the stored form.
				if ( Set( ref sourceFolder, tool.TrimDoubleQuotesAndSpaceAndBackslash( value ) ) ) {
					UpdateFlag = true;
				}
			}
		}
		public string GetSourceFolder()
		{
			return SourceFolder;
		}
		private string destinationFolder;
		public string DestinationFolder {
			get { return destinationFolder; }
			set {
				if ( Set( ref destinationFolder, tool.TrimDoubleQuotesAndSpaceAndBackslash( value ) ) ) {
					UpdateFlag = true;
				}
			}
		}
		public string GetDestinationFolder()
		{
			return DestinationFolder;
		}

		private bool confirmOverwrite;
		public bool ConfirmOverwrite {
			get { return confirmOverwrite; }
			set {
				if ( Set( ref confirmOverwrite, value ) ) {
					UpdateFlag = true;
				}
			}
		}

		/// <summary>
		/// Delete confirmation defaults to on, overwrite confirmation to off, and the task type to
		/// sync.
		/// </summary>
		private bool confirmDelete = true;
		public bool ConfirmDelete {
			get { return confirmDelete; }
			set {
				if ( Set( ref confirmDelete, value ) ) {
					UpdateFlag = true;
				}
			}
		}
		public TaskData()
		{
		}
		/// <summary>
		/// Shallow copy that also carries UpdateFlag over, unlike HarmonyData.Clone, which resets
		/// its own flag.
		/// </summary>
		public TaskData Clone()
		{
			return (TaskData)this.MemberwiseClone();
		}
		/// <summary>
		/// Fills the fields through the setters, so UpdateFlag ends true whenever any value differs
		/// from its default. Name is left unset.
		/// </summary>
		public TaskData( HarmonyState state )
		{
			TaskType = state.TaskType;
			SourceFolder = state.SourceFolder;
			DestinationFolder = state.DestinationFolder;
			ConfirmDelete = state.ConfirmDelete;
			ConfirmOverwrite = state.ConfirmOverwrite;
		}
	}

	/// <summary>
	/// HarmonyEngineLog
	/// </summary>
	[ProtoBuf.ProtoContract]
	public class HarmonyEngineLog : GalaSoft.MvvmLight.ObservableObject
	{
		[ProtoBuf.ProtoMember( 1 )]
		public string Harmony { get; set; }
		[ProtoBuf.ProtoMember( 2 )]
		public string Set { get; set; }
		[ProtoBuf.ProtoMember( 3 )]
		public HarmonyLogType LogType { get; set; }
		[ProtoBuf.ProtoMember( 4 )]
		public int Id { get; set; }
		[ProtoBuf.ProtoMember( 5 )]
		public HarmonyLogFlag Flag { get; set; }
		[ProtoBuf.ProtoMember( 6 )]
		public DateTime Date { get; set; }
		[ProtoBuf.ProtoMember( 7 )]
		public string Text { get; set; }

		/// <summary>
		/// TextBrush has no ProtoMember, so it is not serialized. The parameterless constructor
		/// leaves it null, while Clone and the full constructor derive it from LogType.
		/// </summary>
		public Brush TextBrush { get; set; }
		public HarmonyEngineLog( string harmony, string set, HarmonyLogType logType, int id, HarmonyLogFlag flag, DateTime date, string text )
		{
			Harmony = harmony;
			Set = set;
			LogType = logType;
			Id = id;
			Flag = flag;
			Date = date;
			Text = text;
			TextBrush = GetBrushFromLogType( logType );
		}

		public HarmonyEngineLog()
		{
		}
		public HarmonyEngineLog Clone()
		{
			var log = (HarmonyEngineLog)this.MemberwiseClone();
			log.TextBrush = GetBrushFromLogType( log.LogType );
			return log;
		}
		/// <summary>
		/// Error and Debug entries get their own skin brushes; every other log type uses
		/// NormalBrush.
		/// </summary>
		public Brush GetBrushFromLogType( HarmonyLogType logType )
		{
			if ( logType == HarmonyLogType.Error ) {
				return gl.skin.ErrorBrush;
			} else if ( logType == HarmonyLogType.Debug ) {
				return gl.skin.DebugBrush;
			} else {
				return gl.skin.NormalBrush;
			}
		}
	}
}
