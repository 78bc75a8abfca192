/*
 * Shows the engine's shared harmony list and log (gl.he) to the main window and tracks three
 * selections: the harmony item, the parsed data of that item, and one task of that data. Button
 * and menu actions become engine calls. Selection-dependent commands are enabled by RelayCommand
 * can-execute checks. Engine notifications arrive through the default messenger and are moved to
 * the UI thread. Changes to harmonies and tasks are made under gl.he.harmonyCS, and most actions
 * end with gl.he.Save. Transit commits pending edits of the selected harmony before a new
 * selection or a command acts on it. Dialogs are requested by sending a parameter object and
 * awaiting its TaskCompletionSource.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using kid;
using kid.text;
using kid.wpf;

namespace harmony
{
    /// <summary>
    /// The main window's view model: the harmony list and the selection, and the commands of the
    /// buttons and menus.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Both properties pass the engine's own collections through, so bindings see the same
        /// instances the engine fills; the view model keeps no copy.
        /// </summary>
        public ObservableCollection<HarmonyItem> harmonyItem { get { return gl.he.harmonyItem; } }
        public ObservableCollection<HarmonyEngineLog> harmonyLog { get { return gl.he.harmonyLog; } }
        /// <summary>
        /// Only sync and copy are offered for choice, while GetTaskType reports none when no task
        /// is selected.
        /// </summary>
        public List<HarmonyTaskType> TaskTypeList { get; } = new List<HarmonyTaskType>() { HarmonyTaskType.sync, HarmonyTaskType.copy };

        /// <summary>
        /// Set raises PropertyChanged only when the value differs; the setters are private, so only
        /// the selection methods here move the selection.
        /// </summary>
        private HarmonyItem _selectedHarmonyItem;
        public HarmonyItem selectedHarmonyItem {
            get { return _selectedHarmonyItem; }
            private set { Set(ref _selectedHarmonyItem, value); }
        }

        /// <summary>
        /// Kept apart from selectedHarmonyItem.Data so that a reload which replaces the item's Data
        /// can be noticed by comparing the two references.
        /// </summary>
        private HarmonyData _selectedHarmonyData;
        public HarmonyData selectedHarmonyData {
            get { return _selectedHarmonyData; }
            private set { Set(ref _selectedHarmonyData, value); }
        }

        /// <summary>
        /// Null means no task is selected; every task command's can-execute checks this.
        /// </summary>
        private TaskData _selectedTaskData;
        public TaskData selectedTaskData {
            get { return _selectedTaskData; }
            private set { Set(ref _selectedTaskData, value); }
        }

        public ICommand NewHarmonyCommand { get; }
        public ICommand CopyHarmonyCommand { get; }
        public ICommand RenameHarmonyCommand { get; }
        public ICommand DeleteHarmonyCommand { get; }
        public ICommand ProcessHarmonyCommand { get; }
        public ICommand PauseCommand { get; }
        public ICommand ContinueCommand { get; }
        public ICommand StopCommand { get; }
        public ICommand SettingsCommand { get; }
        public ICommand HelpCommand { get; }
        public ICommand ExitCommand { get; }
        public ICommand NewTaskCommand { get; }
        public ICommand CopyTaskCommand { get; }
        public ICommand RenameTaskCommand { get; }
        public ICommand DeleteTaskCommand { get; }
        public ICommand ProcessTaskCommand { get; }
        public ICommand OpenHarmonyFileCommand { get; }
        public ICommand ResetHarmonyCommand { get; }
        public ICommand BrowseSourceCommand { get; }
        public ICommand OpenSourceCommand { get; }
        public ICommand BrowseDestinationCommand { get; }
        public ICommand OpenDestinationCommand { get; }
        public ICommand CopyLogCommand { get; }
        public ICommand ClearLogCommand { get; }
        public ICommand CopyTaskLogCommand { get; }
        public ICommand ClearTaskLogCommand { get; }

        public MainViewModel()
        {
            NewHarmonyCommand = new RelayCommand(NewHarmony);
            // These predicates are asked again when WPF requeries commands, which
            // ProcessHarmonyEngineId forces on InformProcessChanged.
            CopyHarmonyCommand = new RelayCommand(CopyHarmony, () => selectedHarmonyItem != null);
            RenameHarmonyCommand = new RelayCommand(RenameHarmony, () => selectedHarmonyItem != null);
            DeleteHarmonyCommand = new RelayCommand(DeleteHarmony, () => selectedHarmonyItem != null);
            ProcessHarmonyCommand = new RelayCommand(ProcessHarmony, () => selectedHarmonyItem != null);
            // Pause and Continue only toggle EnginePaused; both need a running engine, and the
            // paused flag enables exactly one of them at a time.
            PauseCommand = new RelayCommand(() => gl.he.EnginePaused = true, () => gl.he.EngineRunning && !gl.he.EnginePaused);
            ContinueCommand = new RelayCommand(() => gl.he.EnginePaused = false, () => gl.he.EngineRunning && gl.he.EnginePaused);
            // The engine's methods are bound as delegates here, so execute and can-execute both go
            // to the gl.he instance present at construction.
            StopCommand = new RelayCommand(gl.he.StopEngine, gl.he.StopEngineCan);
            // These only send a MessageId; whatever registered for that id does the work.
            SettingsCommand = new RelayCommand(() => Messenger.Default.Send(MessageId.Settings));
            HelpCommand = new RelayCommand(() => Messenger.Default.Send(MessageId.Help));
            ExitCommand = new RelayCommand(() => Messenger.Default.Send(MessageId.Exit));
            NewTaskCommand = new RelayCommand(NewTask, () => selectedHarmonyData != null);
            CopyTaskCommand = new RelayCommand(CopyTask, () => selectedTaskData != null);
            RenameTaskCommand = new RelayCommand(RenameTask, () => selectedTaskData != null);
            DeleteTaskCommand = new RelayCommand(DeleteTask, () => selectedTaskData != null);
            ProcessTaskCommand = new RelayCommand(ProcessTask, () => selectedTaskData != null);
            OpenHarmonyFileCommand = new RelayCommand(OpenHarmonyFile, () => selectedHarmonyItem != null);
            ResetHarmonyCommand = new RelayCommand(ResetHarmony, () => selectedHarmonyItem != null);
            // The lambda reads selectedTaskData when it runs, and a cancelled picker writes the
            // old folder back unchanged.
            BrowseSourceCommand = new RelayCommand(() => selectedTaskData.SourceFolder = BrowseFolder(selectedTaskData.SourceFolder), () => selectedTaskData != null);
            OpenSourceCommand = new RelayCommand(() => OpenFolder(selectedTaskData.SourceFolder), () => selectedTaskData != null);
            BrowseDestinationCommand = new RelayCommand(() => selectedTaskData.DestinationFolder = BrowseFolder(selectedTaskData.DestinationFolder), () => selectedTaskData != null);
            OpenDestinationCommand = new RelayCommand(() => OpenFolder(selectedTaskData.DestinationFolder), () => selectedTaskData != null);
            // The log commands only broadcast an engine id; this class's own handler receives them
            // too but its switch ignores them.
            CopyLogCommand = new RelayCommand(() => Messenger.Default.Send(HarmonyEngineId.CopyLog));
            ClearLogCommand = new RelayCommand(() => Messenger.Default.Send(HarmonyEngineId.ClearLog));
            CopyTaskLogCommand = new RelayCommand(() => Messenger.Default.Send(HarmonyEngineId.CopyTaskLog));
            ClearTaskLogCommand = new RelayCommand(() => Messenger.Default.Send(HarmonyEngineId.ClearTaskLog));

            // Receives every HarmonyEngineId sent on the default messenger, including the ones
            // this class sends itself (TransitTab, SetTaskTab and others); only two are acted on.
            Messenger.Default.Register<HarmonyEngineId>(this, ProcessHarmonyEngineId);
        }

        private void ProcessHarmonyEngineId(HarmonyEngineId id)
        {
            // Messages can be sent from a non-UI thread; CheckBeginInvokeOnUI runs the body at
            // once on the UI thread or queues it there, so bound selection properties change on
            // the UI thread.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                switch (id)
                {
                    case HarmonyEngineId.InformProcessChanged:
                        // Makes WPF ask every command's can-execute again, so for example Pause
                        // becomes enabled once EngineRunning turns true.
                        CommandManager.InvalidateRequerySuggested();
                        break;
                    case HarmonyEngineId.NotifyHarmonyItemReloaded:
                        // The loader gave the selected harmony new data; the task list follows it.
                        if (selectedHarmonyItem != null && selectedHarmonyItem.Data != selectedHarmonyData)
                        {
                            // The task is cleared before the data is swapped, so no task of the
                            // replaced data stays selected under the new one.
                            selectedTaskData = null;
                            selectedHarmonyData = selectedHarmonyItem.Data;
                        }
                        break;
                }
            });
        }

        public void SelectHarmony(HarmonyItem item)
        {
            // Transit must run before the fields change because it reads selectedHarmonyItem; in
            // the other order it would commit and save the newly chosen item instead of the one
            // being left.
            Messenger.Default.Send(HarmonyEngineId.TransitTab);
            Transit(false);
            selectedTaskData = null;
            selectedHarmonyItem = item;
            selectedHarmonyData = item.Data;
            // Data is null when the harmony has no parsed data, and then the plain harmony tab is
            // chosen, as for data without ErrorFlag.
            if (item.Data != null && item.Data.ErrorFlag)
            {
                Messenger.Default.Send(HarmonyEngineId.SetHarmonyErrorTab);
            }
            else
            {
                Messenger.Default.Send(HarmonyEngineId.SetHarmonyTab);
            }
        }

        public void SelectTask(TaskData task)
        {
            // The harmony stays selected while Transit runs, so edits of the previous task are
            // committed before the new task is shown.
            Messenger.Default.Send(HarmonyEngineId.TransitTab);
            Transit(false);
            selectedTaskData = task;
            Messenger.Default.Send(HarmonyEngineId.SetTaskTab);
        }

        /// <summary>
        /// Commits the edits of the selected harmony; closing true leaves the saving to App's exit.
        /// </summary>
        public void Transit(bool closing)
        {
            HarmonyItem item = selectedHarmonyItem;
            // A null Data means nothing is loaded, so there is nothing to commit, but Save still
            // runs below unless closing.
            if (item != null && item.Data != null)
            {
                lock (gl.he.harmonyCS)
                {
                    // One update time is stamped for the whole harmony when it or any task is
                    // flagged, and every task flag is cleared so the same edits are not stamped
                    // again.
                    if (item.Data.UpdateFlag || item.Data.Task.Any(t => t.UpdateFlag))
                    {
                        item.Data.UpdateTimeNow();
                        foreach (var t in item.Data.Task)
                        {
                            t.UpdateFlag = false;
                        }
                        // Copied so the list row shows the edited description.
                        item.Description = item.Data.Description;
                    }
                }
            }
            if (!closing)
            {
                gl.he.Save();
            }
        }

        /// <summary>
        /// Moves the task at oldIndex to newIndex in the observable list; on [A,B,C], Move(0,2)
        /// gives [B,C,A]. UpdateFlag makes the next Transit stamp the harmony.
        /// </summary>
        public void MoveTask(int oldIndex, int newIndex)
        {
            if (selectedHarmonyData == null) return;
            lock (gl.he.harmonyCS)
            {
                selectedHarmonyData.Task.Move(oldIndex, newIndex);
                selectedHarmonyData.UpdateFlag = true;
            }
        }

        /// <summary>
        /// The key never equals a harmony's own name (kept in the same SmallData for its place in
        /// the list), since a file name cannot hold a tab.
        /// </summary>
        private string taskSmallDataKey(string name)
        {
            // Precondition: selectedTaskData is not null, which both callers check; task Backup
            // and name open give the key Backup\topen.
            return selectedTaskData.Name + "\t" + name;
        }

        public bool GetTaskSmallData(string name, out bool flag)
        {
            // flag is set first because an out parameter needs a value on the early return too.
            flag = false;
            if (selectedHarmonyItem == null || selectedTaskData == null) return false;
            return selectedHarmonyItem.SmallData.Get(taskSmallDataKey(name), out flag);
        }

        public void SetTaskSmallData(string name, bool flag)
        {
            if (selectedHarmonyItem == null || selectedTaskData == null) return;
            selectedHarmonyItem.SmallData.Set(taskSmallDataKey(name), flag);
        }

        public HarmonyTaskType GetTaskType()
        {
            return (selectedTaskData != null) ? selectedTaskData.TaskType : HarmonyTaskType.none;
        }

        //--------------------------------------
        // dialogs

        /// <summary>
        /// Asks for a name; null when the dialog is cancelled.
        /// </summary>
        private async Task<string> askName(string c4name, string text, dialog.CheckTextDelegate check)
        {
            // Result starts as OK and Text as the proposed name; the await below returns only once
            // some receiver of the message completes TCS.
            var p = new dialog.DialogStringParam
            {
                C4Name = c4name,
                Button = MessageBoxButton.OKCancel,
                Result = MessageBoxResult.OK,
                Text = text,
                TextMaxLength = HarmonyConst.MaxText,
                CheckText = check,
                TCS = new TaskCompletionSource<dialog.DialogStringResult>(),
            };
            Messenger.Default.Send(p);
            var r = await p.TCS.Task;
            // Any result but OK yields null, which every caller treats as cancel.
            return (r.Result == MessageBoxResult.OK) ? r.Text : null;
        }

        private async Task<bool> askYes(string c4name)
        {
            // Result starts as No, so only an explicit Yes from the dialog returns true.
            var p = new DialogosParam
            {
                C4Name = c4name,
                Button = MessageBoxButton.YesNo,
                Image = MessageBoxImage.Question,
                Result = MessageBoxResult.No,
                TCS = new TaskCompletionSource<MessageBoxResult>(),
            };
            Messenger.Default.Send(p);
            return (await p.TCS.Task) == MessageBoxResult.Yes;
        }

        private bool checkHarmonyName(ref string text)
        {
            // The trimmed text goes back through ref, so the dialog receives the cleaned name.
            // Names holding characters invalid in file names are rejected because the name later
            // becomes a file name in OpenHarmonyFile.
            text = tool.TrimWhiteSpace(text);
            if (text == "" || text.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            return gl.he.CheckHarmonyName(text);
        }

        private bool checkTaskName(ref string text)
        {
            // Unlike harmony names, task names get no file-name character check here, only
            // trimming, a non-empty test and the engine's check.
            text = tool.TrimWhiteSpace(text);
            if (text == "" || selectedHarmonyData == null) return false;
            return gl.he.cs_CheckTaskName(selectedHarmonyData, text);
        }

        private void logLimit(string c4name, string c4name2)
        {
            // The second message is logged only when RunMode is not 0.
            gl.he.Log(HarmonyLogType.Error, c4name);
            if (gl.he.RunMode != 0)
            {
                gl.he.Log(HarmonyLogType.Error, c4name2);
            }
        }

        private void clearSelection(bool harmony)
        {
            // The task is cleared in both cases; the harmony item and its data only when harmony
            // is true.
            selectedTaskData = null;
            if (harmony)
            {
                selectedHarmonyData = null;
                selectedHarmonyItem = null;
            }
        }

        //--------------------------------------
        // harmonies

        private async void NewHarmony()
        {
            // The engine proposes the first name; a HarmonyAdd result of 2 is the case logged as
            // the limit.
            string name = await askName("dialog.harmony.name", gl.he.GetHarmonyNewName(null), checkHarmonyName);
            if (name == null) return;
            if (gl.he.HarmonyAdd(name) == 2) logLimit("log.harmony.limit", "log.harmony.limit2");
            gl.he.Save();
        }

        private async void CopyHarmony()
        {
            // The name is read before Transit and the await, since the selection can change while
            // the dialog is open; Transit commits and saves pending edits before the copy is made.
            string basename = selectedHarmonyItem.Name;
            Transit(false);
            string name = await askName("dialog.harmony.name", gl.he.GetHarmonyNewName(basename), checkHarmonyName);
            if (name == null) return;
            if (gl.he.HarmonyCopy(basename, name) == 2) logLimit("log.harmony.limit", "log.harmony.limit2");
            gl.he.Save();
        }

        private async void RenameHarmony()
        {
            string basename = selectedHarmonyItem.Name;
            Transit(false);
            string name = await askName("dialog.harmony.name", basename, checkHarmonyName);
            if (name == null) return;
            gl.he.HarmonyRename(basename, name);
            gl.he.Save();
        }

        private async void DeleteHarmony()
        {
            if (!await askYes("dialog.harmony.delete")) return;
            List<string> names;
            lock (gl.he.harmonyCS)
            {
                // Deletes every harmony whose Selection is not 0, not only the focused one; names
                // are gathered under the lock, and the deletion call is made after it is released.
                names = gl.he.harmonyItem.Where(x => x.Selection != 0).Select(x => x.Name).ToList();
            }
            gl.he.HarmonyDelete(names);
            // The selected item may be among those deleted, so the whole selection is dropped.
            clearSelection(true);
            gl.he.Save();
        }

        /// <summary>
        /// A harmony can wait for the engine when it parsed and is not waiting or working already.
        /// </summary>
        private static bool canWait(HarmonyItem item)
        {
            // Data is null for a harmony that did not load and ErrorFlag is set when it failed to
            // parse; neither can run, and Waiting or Working items are not queued twice.
            return item.Data != null && !item.Data.ErrorFlag
                && item.State != HarmonyProcessState.Waiting && item.State != HarmonyProcessState.Working;
        }

        private void ProcessHarmony()
        {
            Transit(false);
            lock (gl.he.harmonyCS)
            {
                // Selected harmonies that cannot wait are skipped without a message, and
                // StartEngine is called even when nothing was queued.
                foreach (var item in gl.he.harmonyItem.Where(x => x.Selection != 0 && canWait(x)))
                {
                    item.State = HarmonyProcessState.Waiting;
                    foreach (var t in item.Data.Task)
                    {
                        t.State = HarmonyProcessState.Waiting;
                    }
                }
            }
            gl.he.StartEngine();
        }

        private void OpenHarmonyFile()
        {
            try
            {
                // Process.Start on a file path opens it with the program the shell associates with
                // the extension; any failure is ignored.
                System.Diagnostics.Process.Start(Path.Combine(gl.he.Param.HarmonyFolder, selectedHarmonyItem.Name + HarmonyConst.HarmonyExtension));
            }
            catch
            {
            }
        }

        private async void ResetHarmony()
        {
            // Captured before the await, because the selection can change while the question is
            // open; SelectHarmony then re-reads Data and chooses the tab by ErrorFlag.
            HarmonyItem item = selectedHarmonyItem;
            if (!await askYes("dialog.harmony.reset")) return;
            gl.he.HarmonyInit(item.Name);
            SelectHarmony(item);
        }

        //--------------------------------------
        // tasks

        private void NewTask()
        {
            TaskData d;
            lock (gl.he.harmonyCS)
            {
                // The name is generated without a dialog; a null d after the add is the case
                // logged as the limit.
                gl.he.cs_TaskAdd(selectedHarmonyData, gl.he.cs_GetTaskNewName(selectedHarmonyData, null), out d);
            }
            if (d == null) logLimit("log.task.limit", "log.task.limit2");
            gl.he.Save();
        }

        private void CopyTask()
        {
            TaskData d;
            lock (gl.he.harmonyCS)
            {
                // The copy's name is derived from the selected task's name, again without asking.
                string name = gl.he.cs_GetTaskNewName(selectedHarmonyData, selectedTaskData.Name);
                gl.he.cs_TaskCopy(selectedHarmonyData, selectedTaskData.Name, name, out d);
            }
            if (d == null) logLimit("log.task.limit", "log.task.limit2");
            gl.he.Save();
        }

        private async void RenameTask()
        {
            // Data and name are captured before the await, so the rename reaches the harmony that
            // was selected when the command started.
            HarmonyData data = selectedHarmonyData;
            string basename = selectedTaskData.Name;
            string name = await askName("dialog.task.name", basename, checkTaskName);
            if (name == null) return;
            lock (gl.he.harmonyCS)
            {
                gl.he.cs_taskRename(data, basename, name);
            }
            gl.he.Save();
        }

        private async void DeleteTask()
        {
            HarmonyData data = selectedHarmonyData;
            if (!await askYes("dialog.task.delete")) return;
            lock (gl.he.harmonyCS)
            {
                // Deletes every task whose Selection is not 0 in the captured data;
                // clearSelection(false) keeps the harmony selected.
                gl.he.cs_taskDelete(data, data.Task.Where(x => x.Selection != 0).Select(x => x.Name).ToList());
            }
            clearSelection(false);
            gl.he.Save();
        }

        private void ProcessTask()
        {
            HarmonyItem item = selectedHarmonyItem;
            Transit(false);
            lock (gl.he.harmonyCS)
            {
                var tasks = item.Data.Task.Where(x => x.Selection != 0).ToList();
                // Returning inside lock releases it and skips StartEngine. Only the selected tasks
                // are marked, so the others keep their state, unlike ProcessHarmony, which marks
                // every task.
                if (!canWait(item) || tasks.Count == 0) return;
                item.State = HarmonyProcessState.Waiting;
                foreach (var t in tasks)
                {
                    t.State = HarmonyProcessState.Waiting;
                }
            }
            gl.he.StartEngine();
        }

        /// <summary>
        /// The folder picked, or folder itself when the picker is cancelled.
        /// </summary>
        private static string BrowseFolder(string folder)
        {
            // A null folder is passed as "" to the picker, and the dialog is disposed when the
            // picker closes.
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog() { SelectedPath = folder ?? "" })
            {
                return (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) ? dlg.SelectedPath : folder;
            }
        }

        private static void OpenFolder(string folder)
        {
            try
            {
                // Process.Start on a folder path opens it in the shell; any exception, such as for
                // an empty or missing path, is ignored.
                System.Diagnostics.Process.Start(folder);
            }
            catch
            {
            }
        }
    }
}
