/*
 * Code-behind for the main WPF window. It registers with the MvvmLight Messenger and handles the
 * messages it receives on the UI thread: it switches tabs, opens dialogs, builds the status text
 * and copies log lines to the clipboard. List selection and drag-drop reorders are passed to the
 * MainViewModel held in DataContext. SourceInitialized restores the layout (grid sizes, column
 * header widths, window placement) from gl.settings. Window_Closing writes the layout back only
 * after it has confirmed the exit, called vm.Transit(true) and waited for gl.he to exit. The
 * windowClosing field links the exit messages to that confirmation step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using NLog;
using kid;

namespace harmony
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Yields null when DataContext is not a MainViewModel; the handlers below use it without a
        /// check, so they depend on DataContext being set before they run.
        /// </summary>
        private MainViewModel vm {
            get {
                return DataContext as MainViewModel;
            }
        }
        /// <summary>
        /// Non-null only while Window_Closing shows its exit question; ProcessMessageID reads it so
        /// Exit does not start a nested close and Exit2 can close that dialog instead.
        /// </summary>
        private Window windowClosing = null;

        /// <summary>
        /// Pairs a name with the point where a drag began.
        /// </summary>
        public class DragDropParam
        {
            public string Name = null;
            public Point StartPos;
        }
        private DragDropParam dragdropParam = new DragDropParam();

        public MainWindow()
        {
            this.InitializeComponent();

            // ViewModelLocator.Cleanup runs every time this window raises Closing.
            this.Closing += (s, e) =>
            {
                ViewModelLocator.Cleanup();
            };

            // OverrideMetadata throws when metadata for that type is already overridden, as on a
            // second construction; the empty catch lets the constructor carry on in that case.
            try
            {
                //ToolTippを表示するまでの時間を1秒(1000ミリ秒)に
                ToolTipService.InitialShowDelayProperty.OverrideMetadata(
                    typeof(DependencyObject), new FrameworkPropertyMetadata(1000));
            }
            catch
            {
            }

            // Caps the description box at HarmonyConst.MaxText characters.
            tab_harmony_description.MaxLength = HarmonyConst.MaxText;
            // Stored so the LicenseUpdated case can later append the major and minor version to
            // the title.
            gl.version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            this.Title = gl.c4["app.name"];

            // Must follow InitializeComponent, because it reads brushes from this window's
            // Resources, which the markup fills.
            this.InitializeSkin();

            // Each handler may be called from a non-UI thread, so each one wraps its work in
            // DispatcherHelper.CheckBeginInvokeOnUI.
            Messenger.Default.Register<MessageId>(this, ProcessMessageID);
            Messenger.Default.Register<kid.wpf.DialogosParam>(this, ProcessDialogos);
            Messenger.Default.Register<harmony.dialog.DialogStringParam>(this, ProcessDialogString);
            Messenger.Default.Register<harmony.dialog.ConfirmDialogParam>(this, ProcessConfirmDialog);
            Messenger.Default.Register<HarmonyEngineId>(this, ProcessHarmonyEngineId);
            Messenger.Default.Register<HarmonyStatus>(this, ProcessHarmonyStatus);

            // The list views call these with the old and new index when an item is dropped at a
            // new position.
            listView.DropMove = this.listView_DropMove;
            listView_task.DropMove = this.listView_task_DropMove;
        }
        private void InitializeSkin()
        {
            // The "as" cast gives null if a key is missing or the resource is not a
            // SolidColorBrush.
            gl.skin.NormalBrush = Resources["NormalBrush"] as SolidColorBrush;
            gl.skin.ErrorBrush = Resources["ErrorBrush"] as SolidColorBrush;
            gl.skin.DebugBrush = Resources["DebugBrush"] as SolidColorBrush;
        }
        private void ProcessMessageID(MessageId id)
        {
            // Runs at once when already on the UI thread; otherwise queues the work without
            // waiting for it.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                switch (id)
                {
                    case MessageId.SwitchCulture:
                        // Toggles between the two cultures; any value other than "ja", including
                        // null, becomes "ja".
                        if (gl.settings.culture == "ja") {
                            gl.settings.culture = "en";
                        }
                        else {
                            gl.settings.culture = "ja";
                        }
                        // The new culture goes to gl.c4.SetCulture before kid.text.tool.C4Update
                        // is called.
                        gl.c4.SetCulture(gl.settings.culture);
                        kid.text.tool.C4Update();
                        break;
                    case MessageId.Exit:
                        // While the exit question is open, a further Exit is ignored so Close is
                        // not re-entered.
                        if (windowClosing != null) return;
                        this.Close();
                        break;
                    case MessageId.Exit2:
                        // SessionEnding is set first so Window_Closing skips its question; if that
                        // question is already open, closing it hands control back to
                        // Window_Closing, which goes on unless its result is No.
                        gl.SessionEnding = true;
                        if (windowClosing == null) {
                            this.Close();
                        }
                        else {
                            windowClosing.Close();
                        }
                        break;
                    case MessageId.Information:
                        break;
                    case MessageId.Settings:
                        // Modal, with this window as owner.
                        var settings = new SettingsWindow(this);
                        settings.ShowDialog();
                        break;
                    case MessageId.Help:
                        try {
                            // Any failure to start the process is swallowed.
                            System.Diagnostics.Process.Start("https://app-site.example/?page_id=44");
                        }
                        catch {
                        }
                        break;
                }
            });
        }
        private void SetHarmonyTab()
        {
            tab_harmony.IsSelected = true;
        }
        private void TransitHarmonyTab()
        {
        }
        private void SetTaskTab()
        {
            bool flag;
            // When no stored value exists, the expander opens expanded; TransitTaskTab stores the
            // state under the same key.
            if (!vm.GetTaskSmallData("confirmation", out flag)) flag = true;
            confirmationExpander.IsExpanded = flag;
            tab_task.IsSelected = true;
        }
        //コピーと削除で表示を切り替える
        //comboBox_SelectionChanged
        private void SetTaskType()
        {
            // Only the copy type hides the delete checkbox; every other type shows it.
            if (vm.GetTaskType() == HarmonyTaskType.copy) {
                checkBox_delete.Visibility = System.Windows.Visibility.Collapsed;
            }
            else {
                checkBox_delete.Visibility = System.Windows.Visibility.Visible;
            }
        }
        private void TransitTaskTab()
        {
            // Stores the expander state so SetTaskTab can restore it the next time the task tab is
            // shown.
            vm.SetTaskSmallData("confirmation", confirmationExpander.IsExpanded);
        }
        private void ProcessHarmonyStatus(HarmonyStatus Status)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // Preparing gives the preparing label, the harmony name and then " - " with the
                // task name; the task name is added only when a harmony name exists. Copying or
                // Deleting gives two lines: the process label with the names, then CRLF, then the
                // copying or deleting label with the file name. Example: Copying, HarmonyName "A",
                // TaskName null, FileName "x.txt" gives the process label + "A", a new line, then
                // the copying label + "x.txt". Any other non-None type leaves the text empty.
                StringBuilder text = new StringBuilder();
                if (Status.Type != HarmonyStatusType.None) {
                    if (Status.Type == HarmonyStatusType.Preparing) {
                        text.Append(gl.c4["status.preparing"]);
                        if (Status.HarmonyName != null) {
                            text.Append(Status.HarmonyName);
                            if (Status.TaskName != null) {
                                text.Append(" - ");
                                text.Append(Status.TaskName);
                            }
                        }
                    }
                    else if (Status.Type == HarmonyStatusType.Copying || Status.Type == HarmonyStatusType.Deleting) {
                        text.Append(gl.c4["status.process"]);
                        if (Status.HarmonyName != null) {
                            text.Append(Status.HarmonyName);
                            if (Status.TaskName != null) {
                                text.Append(" - ");
                                text.Append(Status.TaskName);
                            }
                        }
                        text.Append("\r\n");
                        if (Status.Type == HarmonyStatusType.Copying) {
                            text.Append(gl.c4["status.copying"]);
                        }
                        else {
                            text.Append(gl.c4["status.deleting"]);
                        }
                        if (Status.FileName != null) {
                            text.Append(Status.FileName);
                        }
                    }
                }

                gl.he.LogDebug("status");

                // None clears both the background and the text; any other type gets AliceBlue,
                // even if its text is empty.
                if (Status.Type == HarmonyStatusType.None) {
                    textBox_status.Background = Brushes.Transparent;
                }
                else {
                    textBox_status.Background = Brushes.AliceBlue;
                }
                textBox_status.Text = text.ToString();
            });
        }
        private void ProcessHarmonyEngineId(HarmonyEngineId id)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                switch (id)
                {
                    case HarmonyEngineId.LicenseUpdated:
                        // A file version of 2.5.x.y shows as "2.5" after the app name, followed by
                        // gl.he.RunModeText.
                        this.Title = gl.c4["app.name"] + " " + gl.version.FileMajorPart + "." + gl.version.FileMinorPart + " " + gl.he.RunModeText;
                        // Converts the Status columns again, in the language now set.
                        listView.Items.Refresh();
                        // Refresh rebuilds the item views so their bindings are evaluated again.
                        listView_task.Items.Refresh();
                        break;
                    case HarmonyEngineId.TransitTab:
                        // Saves the state of the tab being left; senders issue this before
                        // SetHarmonyTab or SetTaskTab, as listView_GotFocus does.
                        if (tab_harmony.IsSelected) TransitHarmonyTab();
                        else if (tab_task.IsSelected) TransitTaskTab();
                        break;
                    case HarmonyEngineId.SetInformationTab:
                        tab_info.IsSelected = true;
                        break;
                    case HarmonyEngineId.SetTaskTab:
                        this.SetTaskTab();
                        break;
                    case HarmonyEngineId.SetHarmonyTab:
                        this.SetHarmonyTab();
                        break;
                    case HarmonyEngineId.SetHarmonyErrorTab:
                        tab_harmony_error.IsSelected = true;
                        break;
                    case HarmonyEngineId.ScrollLog:
                        // This return only leaves the queued lambda; the empty check keeps Count -
                        // 1 from being -1.
                        if (listView3.Items.IsEmpty) return;
                        listView3.ScrollIntoView(listView3.Items[listView3.Items.Count - 1]);
                        break;
                    case HarmonyEngineId.CopyLog:
                        {
                            //複数項目も自動的に日付順にソートしてコピーしているつもりやね
                            StringBuilder text = new StringBuilder();
                            List<HarmonyEngineLog> logs = new List<HarmonyEngineLog>();
                            System.Collections.IList sel_item;
                            // With nothing selected, every item in the list is copied.
                            if (listView3.SelectedItems.Count == 0) sel_item = listView3.Items;
                            else sel_item = listView3.SelectedItems;
                            foreach(var o in sel_item) {
                                HarmonyEngineLog log = o as HarmonyEngineLog;
                                if (log != null) logs.Add(log);
                            }
                            // Sorted by Date, oldest first, so the text is in time order whatever
                            // the selection order; List.Sort is not stable, so entries with equal
                            // dates may come out in any order.
                            logs.Sort(delegate(HarmonyEngineLog x, HarmonyEngineLog y) {
                                return x.Date.CompareTo(y.Date);
                            });
                            foreach (var c in logs) {
                                // The "/" is replaced by the current culture's date separator;
                                // with "/" as the separator, 3 January 9:05 yields "01/03 9:05 "
                                // before the text.
                                text.Append(c.Date.ToString("MM/dd H:mm "));
                                text.Append(c.Text);
                                text.Append("\r\n");
                            }
                            // The clipboard is left untouched when there was no log entry to copy.
                            if (text.Length > 0) Clipboard.SetText(text.ToString());
                        }
                        break;
                    case HarmonyEngineId.ScrollTaskLog:
                        if (listView4.Items.IsEmpty) return;
                        listView4.ScrollIntoView(listView4.Items[listView4.Items.Count - 1]);
                        break;
                    case HarmonyEngineId.CopyTaskLog:
                        {
                            //複数項目も自動的に日付順にソートしてコピーしているつもりやね
                            StringBuilder text = new StringBuilder();
                            List<HarmonyEngineLog> logs = new List<HarmonyEngineLog>();
                            System.Collections.IList sel_item;
                            // Same steps as CopyLog, applied to listView4.
                            if (listView4.SelectedItems.Count == 0) sel_item = listView4.Items;
                            else sel_item = listView4.SelectedItems;
                            foreach (var o in sel_item)
                            {
                                HarmonyEngineLog log = o as HarmonyEngineLog;
                                if (log != null) logs.Add(log);
                            }
                            logs.Sort(delegate (HarmonyEngineLog x, HarmonyEngineLog y)
                            {
                                return x.Date.CompareTo(y.Date);
                            });
                            foreach (var c in logs)
                            {
                                text.Append(c.Date.ToString("MM/dd H:mm "));
                                text.Append(c.Text);
                                text.Append("\r\n");
                            }
                            if (text.Length > 0) Clipboard.SetText(text.ToString());
                        }
                        break;
                    case HarmonyEngineId.ClearLog:
                        // Takes gl.he.harmonyLogCS as the lock while gl.he.harmonyLog is cleared.
                        lock (gl.he.harmonyLogCS) gl.he.harmonyLog.Clear();
                        break;
                    case HarmonyEngineId.ClearTaskLog:
                        // Does nothing when no harmony item is selected.
                        vm.selectedHarmonyItem?.taskLog.Clear();
                        break;
                    // The selection handlers below send these ids; this window takes no action on
                    // them.
                    case HarmonyEngineId.InformHarmonySelected:
                        break;
                    case HarmonyEngineId.InformHarmonyAdded:
                        break;
                    case HarmonyEngineId.InformHarmonyDeleted:
                        break;
                    case HarmonyEngineId.InformTaskSelected:
                        break;
                    case HarmonyEngineId.InformTaskAdded:
                        break;
                    case HarmonyEngineId.InformTaskDeleted:
                        break;
                    case HarmonyEngineId.NotifyHarmonyItemReloaded:
                        break;
                }
            });
        }
        private void ProcessDialogos(kid.wpf.DialogosParam p)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // Modal; the result is written back into p and, when p.TCS is set, also completes
                // it, so a sender waiting on the task resumes with that result.
                var dlg = new kid.wpf.Dialogos(this, p);
                dlg.ShowDialog();
                p.Result = dlg.Result;
                if (p.TCS != null) p.TCS.SetResult(dlg.Result);
            });
        }
        private void ProcessDialogString(dialog.DialogStringParam p)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                var dlg = new dialog.DialogString(this, p);
                dlg.ShowDialog();
                // The sender gets the entered text and the dialog result together in one
                // DialogStringResult.
                if (p.TCS != null) p.TCS.SetResult(new dialog.DialogStringResult() { Text = dlg.Text, Result = dlg.Result });
            });
        }
        private void ProcessConfirmDialog(dialog.ConfirmDialogParam p)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // No result is passed back to the sender.
                var dlg = new dialog.ConfirmDialog(this, p);
                dlg.ShowDialog();
            });
        }
        /// <summary>
        /// SourceInitialized comes after the native window handle exists and before the window is
        /// shown, so SetWindowPlacement below can use the handle.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            //すべてのタブを非表示にしておく
            foreach (var item in LogicalTreeHelper.GetChildren(tabControl))
            {
                // Every TabItem is collapsed, so the tabs are switched only in code through
                // IsSelected.
                var _tab_item = item as TabItem;
                if (_tab_item != null)
                {
                    _tab_item.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            //読み込みエラー有ならウィンドウサイズ復帰しない
            if (gl.settings.load_error_flag == 0) {

                // Sizes saved from ActualHeight or ActualWidth come back as star weights, so only
                // their proportions are kept; saved heights of 300 and 100 restore as a 3:1 split.
                UpperGrid.Height = new GridLength(gl.settings.upper_grid, GridUnitType.Star);
                UpperGridLeft.Width = new GridLength(gl.settings.upper_grid_left, GridUnitType.Star);
                UpperGridMiddle.Width = new GridLength(gl.settings.upper_grid_middle, GridUnitType.Star);
                UpperGridTop.Height = new GridLength(gl.settings.upper_grid_top, GridUnitType.Star);
                UpperGridBottom.Height = new GridLength(gl.settings.upper_grid_bottom, GridUnitType.Star);
                LowerGrid.Height = new GridLength(gl.settings.lower_grid, GridUnitType.Star);
                LowerGridLeft.Width = new GridLength(gl.settings.lower_grid_left, GridUnitType.Star);
                LowerGridRight.Width = new GridLength(gl.settings.lower_grid_right, GridUnitType.Star);

                // Totals the columns of the four grid views so the saved list can be checked
                // against the current layout.
                int count = 0;
                count += gridView.Columns.Count;
                count += gridView2.Columns.Count;
                count += gridView3.Columns.Count;
                count += gridView4.Columns.Count;

                // Widths are restored only when the saved count equals the current total; any
                // other count, or a null list, keeps the widths from the markup.
                if (gl.settings.header_width != null && gl.settings.header_width.Count == count) {
                    count = 0;
                    // The running index is passed by ref, so each grid view picks up where the
                    // previous one ended; if gridView has 5 columns it uses entries 0 to 4 and
                    // gridView2 starts at 5.
                    _set_header_width(gridView, ref count);
                    _set_header_width(gridView2, ref count);
                    _set_header_width(gridView3, ref count);
                    _set_header_width(gridView4, ref count);
                }

                var placement = gl.settings.window_placement;
                // The Win32 WINDOWPLACEMENT structure requires length to be set to its own size
                // before SetWindowPlacement is called.
                placement.length = Marshal.SizeOf(typeof(kid.native.WINDOWPLACEMENT));
                placement.flags = 0;
                // A saved minimized state comes back as normal so the window does not open
                // minimized.
                placement.showCmd = (placement.showCmd == kid.native.SW.SHOWMINIMIZED ? kid.native.SW.SHOWNORMAL : placement.showCmd);
                kid.native.Methods.SetWindowPlacement(new WindowInteropHelper(this).Handle, ref placement);
            }
        }
        private void beta_alert()
        {
            // Warning box with a single OK button.
            var dlg = new kid.wpf.Dialogos(this);
            dlg.Message = gl.c4["beta.alert"];
            dlg.Button = MessageBoxButton.OK;
            dlg.Result = MessageBoxResult.OK;
            dlg.Image = MessageBoxImage.Warning;
            dlg.ShowDialog();
        }
        private void license_expired()
        {
            // OK is the preset result; choosing OK opens a web page, and the error is logged
            // whichever button is chosen.
            var dlg = new kid.wpf.Dialogos(this);
            dlg.Message = gl.c4["license.expired"];
            dlg.Button = MessageBoxButton.OKCancel;
            dlg.Result = MessageBoxResult.OK;
            dlg.Image = MessageBoxImage.Warning;
            dlg.ShowDialog();
            if (dlg.Result == MessageBoxResult.OK) {
                try {
                    System.Diagnostics.Process.Start("https://app-site.example/?page_id=2");
                }
                catch { }
            }
            gl.he.Log(HarmonyLogType.Error, "log.license.expired");
        }
        //ヘッダー幅を復元する
        private void _set_header_width(GridView gv, ref int count)
        {
            // Reads from index count onward; the caller checks beforehand that the list has
            // exactly as many entries as there are columns.
            foreach (var column in gv.Columns) {
                column.Width = gl.settings.header_width[count];
                ++count;
            }
        }
        //ヘッダー幅を記録する
        private void _save_header_width(GridView gv)
        {
            // Appends in column order; Window_Closing empties the list first, so the order matches
            // what _set_header_width reads.
            foreach (var column in gv.Columns) {
                gl.settings.header_width.Add(column.ActualWidth);
            }
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // During a session end the exit question is skipped.
            if (!gl.SessionEnding) {
                var dlg = new kid.wpf.Dialogos(this);
                dlg.Message = gl.c4["dialogos.exit"];
                dlg.Button = MessageBoxButton.YesNo;
                dlg.Result = MessageBoxResult.Yes;
                dlg.Image = MessageBoxImage.Warning;
                // Set while the modal question is open, so Exit and Exit2 messages that arrive
                // then can see it.
                this.windowClosing = dlg;
                dlg.ShowDialog();
                this.windowClosing = null;
                // Only an explicit No cancels the close; Yes is the preset result.
                if (dlg.Result == MessageBoxResult.No) {
                    e.Cancel = true;
                    return;
                }
            }
            gl.Loop = false;
            // Moving focus off the current input lets a box whose binding updates on lost focus
            // push its value before vm.Transit runs.
            button_harmony.Focus();

            //エンジンを消す前に入力を終了して、もろもろ登録
            vm.Transit(true);

            //終了
            gl.he.Exit();
            // Blocks the UI thread until gl.he.Wait returns; the layout is saved only after that.
            gl.he.Wait();

            //ウィンドウの状態を記録する
            kid.native.Methods.GetWindowPlacement(new WindowInteropHelper(this).Handle, out gl.settings.window_placement);
            gl.settings.upper_grid = UpperGrid.ActualHeight;
            gl.settings.upper_grid_left = UpperGridLeft.ActualWidth;
            gl.settings.upper_grid_middle = UpperGridMiddle.ActualWidth;
            gl.settings.upper_grid_top = UpperGridTop.ActualHeight;
            gl.settings.upper_grid_bottom = UpperGridBottom.ActualHeight;
            gl.settings.lower_grid = LowerGrid.ActualHeight;
            gl.settings.lower_grid_left = LowerGridLeft.ActualWidth;
            gl.settings.lower_grid_right = LowerGridRight.ActualWidth;

            // Creates the list if missing, otherwise empties it, so the four appends below build
            // it afresh.
            if (gl.settings.header_width == null) {
                gl.settings.header_width = new List<double>();
            }
            else {
                gl.settings.header_width.Clear();
            }
            _save_header_width(gridView);
            _save_header_width(gridView2);
            _save_header_width(gridView3);
            _save_header_width(gridView4);
        }
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) {
                // Goes through Window_Closing, so the exit question still applies.
                this.Close();
            }
        }
        private void button_Click(object sender, RoutedEventArgs e)
        {
            // Logs the current size, then grows it by a fifth, for example from 12 to 14.4.
            gl.he.LogRaw(HarmonyLogType.Normal, HarmonyLogFlag.Save1, "bigger" + FontSize.ToString());
            FontSize = FontSize * 1.2;
        }

        private void GridViewColumnHeader_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            GridViewColumnHeader header = sender as GridViewColumnHeader;
            GridViewColumn column = header?.Column;

            if (null != column) {

                // Assigning NaN when the width is already NaN changes nothing; setting the actual
                // width first makes the switch to NaN a real change, so the column auto-sizes to
                // its content again.
                column.Width = column.ActualWidth;
                column.Width = Double.NaN;
            }
        }
        private void GridViewColumnHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the press as handled so it routes no further.
            e.Handled = true;
        }
        private void listView_GotFocus(object sender, RoutedEventArgs e)
        {
            // Switches only when neither the harmony tab nor its error tab is shown; TransitTab
            // runs first so the tab being left is saved.
            if (this.vm.selectedHarmonyData != null) {
                //ハーモニータブではない時だけハーモニー情報に切り替える
                if (!tab_harmony.IsSelected && !tab_harmony_error.IsSelected) {
                    this.ProcessHarmonyEngineId(HarmonyEngineId.TransitTab);
                    this.ProcessHarmonyEngineId(HarmonyEngineId.SetHarmonyTab);
                }
            }
        }
        private void listView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection values: 0 for items just deselected, 1 for items just added, and 2 for the
            // single SelectedItem, which overrides 1 and is passed to vm.SelectHarmony.
            foreach (var o in e.RemovedItems.Cast<HarmonyItem>()) {
                o.Selection = 0;
            }
            foreach (var o in e.AddedItems.Cast<HarmonyItem>()) {
                o.Selection = 1;
            }
            ListView p = sender as ListView;
            if (p != null) {
                HarmonyItem o = p.SelectedItem as HarmonyItem;
                if (o != null) {
                    o.Selection = 2;
                    vm.SelectHarmony(o);
                }
            }
            // Sent after vm.SelectHarmony, and also when SelectedItem is null.
            Messenger.Default.Send<HarmonyEngineId>(HarmonyEngineId.InformHarmonySelected);
        }
        private void listView_task_GotFocus(object sender, RoutedEventArgs e)
        {
            // Switches only when a task is selected and the task tab is not already shown.
            if (this.vm.selectedTaskData != null && !tab_task.IsSelected) {
                this.ProcessHarmonyEngineId(HarmonyEngineId.TransitTab);
                this.ProcessHarmonyEngineId(HarmonyEngineId.SetTaskTab);
            }
        }
        private void listView_task_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Uses the same 0/1/2 marking as listView_SelectionChanged, for tasks.
            foreach (var o in e.RemovedItems.Cast<TaskData>()) {
                o.Selection = 0;
            }
            foreach (var o in e.AddedItems.Cast<TaskData>()) {
                o.Selection = 1;
            }
            ListView p = sender as ListView;
            if (p != null) {
                TaskData o = p.SelectedItem as TaskData;
                if (o != null) {
                    o.Selection = 2;
                    vm.SelectTask(o);
                }
            }
            Messenger.Default.Send<HarmonyEngineId>(HarmonyEngineId.InformTaskSelected);
        }
        private void listView_DropMove(int oldIndex, int newIndex)
        {
            // A negative index means there is no valid position, so the move is skipped.
            if (oldIndex >= 0 && newIndex >= 0) {
                vm.harmonyItem.Move(oldIndex, newIndex);
            }
        }
        private void listView_task_DropMove(int oldIndex, int newIndex)
        {
            if (oldIndex >= 0 && newIndex >= 0) {
                vm.MoveTask(oldIndex, newIndex);
            }
        }
        private void listView3_KeyDown(object sender, KeyEventArgs e)
        {
            // Any modifier set that includes Control matches, so Ctrl+Shift+C also copies.
            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                ProcessHarmonyEngineId(HarmonyEngineId.CopyLog);
            }
        }
        private void tabControl_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        private void comboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetTaskType();
        }

        private void textBox_Source_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Accepts any data that can be given as a file drop; marking the event handled keeps
            // the TextBox's built-in drag handling from replacing the effect set here.
            if (e.Data.GetDataPresent(DataFormats.FileDrop, true)) {
                e.Effects = DragDropEffects.Copy;
            } else {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void textBox_Source_Drop(object sender, DragEventArgs e)
        {
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null) return;

            // Only the first dropped path is used, passed through gl.GetFolderName before it goes
            // into the box.
            textBox_Source.Text = gl.GetFolderName(files[0]);
            textBox_Source.Focus();
        }

        private void textBox_Destination_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Same rule as textBox_Source_PreviewDragOver.
            if (e.Data.GetDataPresent(DataFormats.FileDrop, true)) {
                e.Effects = DragDropEffects.Copy;
            } else {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void textBox_Destination_Drop(object sender, DragEventArgs e)
        {
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null) return;

            // Same as the source box: the first path, passed through gl.GetFolderName.
            textBox_Destination.Text = gl.GetFolderName(files[0]);
            textBox_Destination.Focus();
        }

        //ToolTippがはみ出してる時はキャンセルするよ
        //そこに元の部品がteるならキャンセル
        private void TextBlock_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            var c = sender as FrameworkElement;
            // The tooltip is cancelled when the element is hidden or has no width.
            if (!(c.IsVisible && (c.ActualWidth > 0d))) {
                e.Handled = true;
                return;
            }

            // Picks a point one pixel inside the top-right corner, for example (119, 1) at width
            // 120, and takes it to screen coordinates and back into the element's own coordinates
            // before hit testing.
            Point point = c.PointToScreen(new Point(c.ActualWidth - 1d, 1d));
            Point point2 = c.PointFromScreen(point);
            var g = VisualTreeHelper.HitTest(c, point2);
            // When the hit test finds anything at that point the tooltip is cancelled; it opens
            // only when nothing is hit there.
            if (g != null) {
                e.Handled = true;
                return;
            }

        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }
        private void Window_ContentRendered(object sender, EventArgs e)
        {

            // The flag is set before the dialog is shown, so the alert appears only while
            // beta_alert is 0 in the settings.
            if (gl.settings.beta_alert == 0) {
                gl.settings.beta_alert = 1;
                this.beta_alert();
            }

            // The license dialog appears only when RunMode is 1 and the saved last_runmode is not
            // 1.
            if (gl.he.RunMode == 1 && gl.settings.last_runmode != 1) {
                this.license_expired();
            }

        }

    }
}
