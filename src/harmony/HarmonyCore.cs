/*
 * Runs a job described by an XML string whose root is harmony and which is split into named set
 * elements. Process checks the request, parses the XML into setList, then reads each set's
 * children in document order: task, option, source and destination elements fill a HarmonyState,
 * and file elements run a key, version or signing task. For sets whose settask is not tree,
 * processSet checks the folders and scans the source and destination trees into the shared
 * fileList, marking each folder or file for copy, delete or confirmation. Once every set is
 * scanned, processSet2 gets confirmation, creates folders, copies and deletes files, and removes
 * empty folders. Results merge by severity in updateResult, where reaching Fatal ends the run, and
 * long steps poll p.Core to stop or abort.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

using System.IO;

using System.Security.Cryptography;
using System.Diagnostics;

using kid;

namespace harmony
{
    /// <summary>
    /// Holds one configuration from Initialize and runs Process against it. Per-run data such as
    /// lists, folders and keys lives on the HarmonyCoreProcess argument, not on this object.
    /// </summary>
    public class HarmonyCore
    {
        /// <summary>
        /// Set by Initialize. processInit reads its BaseFolder as the default base folder, and
        /// processSet2_file_delete calls its DeleteFile delegate, so Initialize must run before
        /// Process.
        /// </summary>
        private HarmonyCoreParam Param;
        /// <summary>
        /// Gate for the status overloads. A status update is sent only when Checker.Check() returns
        /// true, so some progress updates can be skipped.
        /// </summary>
        private kid.TimeChecker Checker;

        private object CommunicationCS = new object();

        /// ///////////////////////////////////////////////////////////

        public HarmonyCore()
        {
            // Built with the argument 1. Nothing else in this class configures the checker.
            Checker = new kid.TimeChecker(1);
        }

        /// <summary>
        /// Keeps the parameter object and fills in its defaults. The base folder gets a trailing
        /// backslash, and each missing delete delegate gets a direct file system call.
        /// </summary>
        public void Initialize(HarmonyCoreParam p)
        {
            Param = p;
            // A null or empty BaseFolder is left as it is. processInit copies it into the run
            // unchanged, so relative file names are then used without any prefix.
            if (Param.BaseFolder != null && Param.BaseFolder.Length > 0)
            {
                // フォルダの末尾に "¥" が付いていなかったら、付加しておく
                if (!Param.BaseFolder.EndsWith("\\"))
                {
                    Param.BaseFolder = Param.BaseFolder + "\\";
                }
            }

            // The default file delete is File.Delete. Supplying a delegate lets a caller route
            // deletions elsewhere, for example to a recycle step.
            if (Param.DeleteFile == null)
            {
                Param.DeleteFile = x =>
                {
                    File.Delete(x);
                };
            }

            // The default folder delete passes false for recursive, so it removes only an empty
            // directory and throws if the directory holds anything.
            if (Param.DeleteFolder == null)
            {
                Param.DeleteFolder = x =>
                {
                    Directory.Delete(x, false);
                };
            }
        }

        /// /////////////////////////////////////////////////////////
        /// メインのプロセス記述
        /// 

        public bool Process(HarmonyCoreProcess p)
        {
            // The overall result starts at Success and only rises as updateResult merges each
            // later step's result into it. Argument errors in processCheck throw instead of
            // returning false. XML or init failures report Fatal for the whole job and return
            // false before any set runs. Every other path reaches the Over label, so per-set
            // reports, the overall report, the status reset and processRelease all run.
            HarmonyCoreResult harmony_result = HarmonyCoreResult.Success;

            // 各種引数チェック
            // 不正な引数はException
            if (!processCheck(p))
            {
                return false;
            }

            // Xml文字列からXMLの解析。パースエラーはErrorでreturn
            if (!processXml(p))
            {
                // A null set name in Report refers to the whole job rather than one set. Before
                // this point no set results exist, so only the job-level Fatal is reported.
                p.Report(p.HarmonyName, null, HarmonyCoreResult.Fatal);
                return false;
            }

            // goso.xmlの初期化
            if (!processInit(p))
            {
                p.Report(p.HarmonyName, null, HarmonyCoreResult.Fatal);
                return false;
            }

            HarmonyCoreResult result;
            // Auto mode with no set names runs every set in setList order. Tree sets are reported
            // right away. Other sets keep only a result worse than Success, and a Success or None
            // left here becomes Success after the loop.
            if (p.autoFlag && p.SetName == null)
            {
                // 処理対象のセットが未指定かつ自動フラグがonのときは個別に処理する
                // 成功していたらすぐに報告する
                foreach (KeyValuePair<string, SetItem> pair in p.setList)
                {
                    // Each call clears the source folder list for its set, but
                    // p.destinationFolder, p.versionInfo and p.ecdsaKey carry over into later sets
                    // unless a later element overwrites them.
                    result = process(p, pair.Value.Element, pair.Value);
                    // A tree set runs only its file tasks, with no scan and no copy work. Its
                    // result is final here, so it is reported now and ReportFlag stops the Over
                    // loop from reporting it again.
                    if (pair.Value.TaskType == HarmonyTaskType.tree)
                    {
                        pair.Value.Result = result;
                        pair.Value.ReportFlag = true;
                        p.Report(p.HarmonyName, pair.Key, result);
                    }
                    else if (result > HarmonyCoreResult.Success)
                    {
                        // ツリーモード以外は処理結果だけとっておく
                        pair.Value.Result = result;
                    }

                    // updateResult returns true once the merged result is Fatal or higher. The
                    // jump skips every remaining set and the copy phase, but the final reporting
                    // still runs.
                    if (updateResult(ref harmony_result, result))
                    {
                        goto Over;
                    }
                }
            }
            else if (p.SetName != null)
            {
                // 指定されたセットのみ処理

                // すべて抑止の状態を作っておく・そうすれば指定されていないセットにはInvalidFlagが自動でかかる
                p.setList.InvalidateAll();

                // 指定されているセットの抑止フラグを落としていく
                foreach (string name in p.SetName)
                {
                    SetItem si;
                    // InvalidateAll has just marked every set as invalid, so clearing the flag
                    // here selects only the named sets. A duplicate name simply clears the same
                    // flag twice.
                    if (p.setList.TryGetValue(name, out si))
                    {
                        si.InvalidFlag = false;
                    }
                    else
                    {
                        // 指定されたセットがみつからなかったらあきらめる
                        p.log(HarmonyLogType.Error, "core.set.notfound", name);
                        // An unknown set name stops the run before any set is processed. The name
                        // is reported with Fatal even though no set exists for it.
                        result = HarmonyCoreResult.Fatal;
                        p.Report(p.HarmonyName, name, result);
                        updateResult(ref harmony_result, result);
                        goto Over;
                    }
                }

                // 優先度順（順番に）に実行
                foreach (KeyValuePair<string, SetItem> pair in p.setList)
                {
                    // InvalidFlagがセットされていないセットを処理
                    // または自動フラグがONのときは処理
                    if (!pair.Value.InvalidFlag || p.autoFlag)
                    {
                        // setを処理
                        result = process(p, pair.Value.Element, pair.Value);

                        // 結果を設定
                        pair.Value.Result = result;

                        // In auto mode the loop above also runs invalid sets. Their scan registers
                        // files without giving them any task, and they are neither reported here
                        // nor reported at Over.
                        if (!pair.Value.InvalidFlag && pair.Value.TaskType == HarmonyTaskType.tree)
                        {
                            // セットの独立処理フラグが降りていた（通常実行）し、タスクがツリー（実行報告）ならすぐに報告
                            pair.Value.Result = result;
                            pair.Value.ReportFlag = true;
                            p.Report(p.HarmonyName, pair.Key, result);
                        }
                        else if (result > HarmonyCoreResult.Success)
                        {
                            // ツリー処理以外はとりあえず保存
                            pair.Value.Result = result;
                        }

                        // 結果を反映
                        if (updateResult(ref harmony_result, result))
                        {
                            // A Fatal or worse result from one named set skips the later sets and
                            // the copy phase.
                            goto Over;
                        }
                    }
                }
            }
            else
            {
                // 処理対象のセットが未指定かつ自動フラグがonでないときは単純に全体を処理する
                result = process(p, p.root, null);
                // With no set names and auto off, the whole root is treated as one unnamed piece.
                // state elements and file tasks directly under the root run, but no folder scan
                // happens. Set elements are still listed in setList by processXml; here their
                // Results stay None, and the loop below turns them into Success.
                if (updateResult(ref harmony_result, result))
                {
                    goto Over;
                }
            }

            // fileListにデータがセットされていたら、第2作業へ
            foreach (KeyValuePair<string, SetItem> sl in p.setList)
            {
                // A set that ran without any stored result, or never ran, is counted as Success
                // before the final report. A set already marked Fatal or worse has jumped to Over
                // and skipped this step.
                if (sl.Value.Result == HarmonyCoreResult.None)
                {
                    sl.Value.Result = HarmonyCoreResult.Success;
                }
            }

            // The copy and delete phase runs only when the scans registered at least one folder or
            // file.
            if (p.fileList.fileList.Count > 0)
            {
                // 第2作業（ファイルコピー・ファイル削除）
                result = processSet2(p);
                updateResult(ref harmony_result, result);
            }

        //
        // ここからは終了処理
        //
        Over:
            foreach (KeyValuePair<string, SetItem> pair in p.setList)
            {
                // After an abort every set's result is replaced by None. The reports below then
                // say nothing finished, and the overall result remains as merged so far.
                if (p.Core.Abort)
                {
                    pair.Value.Result = HarmonyCoreResult.None;
                }

                // Sets already reported as tree sets, and sets excluded by naming, are skipped
                // here. Every other set is reported exactly once.
                if (!pair.Value.InvalidFlag && !pair.Value.ReportFlag)
                {
                    // 抑止されていないタスクのうち、まだ結果が報告されていないものを報告
                    pair.Value.ReportFlag = true;
                    p.Report(p.HarmonyName, pair.Key, pair.Value.Result);
                }
            }

            // 全体の結果を報告
            p.Report(p.HarmonyName, null, harmony_result);

            // 正常終了のときと警告つき正常終了のときは正常終了のメッセージを表示
            // 異常終了のときは異常終了の場合を表示
            // 終了しなかったときには何もしない
            if (harmony_result == HarmonyCoreResult.Success || harmony_result == HarmonyCoreResult.Warning)
            {
                // Warning counts as a successful finish for this message. Any other overall value,
                // such as Abort or None, logs nothing.
                p.log(HarmonyLogType.Normal, "core.report.harmony.success", p.HarmonyName);
            }
            else if (harmony_result == HarmonyCoreResult.Error || harmony_result == HarmonyCoreResult.Fatal)
            {
                p.log(HarmonyLogType.Error, "core.report.harmony.failed", p.HarmonyName);
            }

            // ステータスリセット
            p.Status(new HarmonyStatus(HarmonyStatusType.None, p.HarmonyName));

            // ゴソ実行中ワークの破棄
            processRelease(p);
            // Returns true even when the job failed or aborted. The outcome travels only through
            // the Report and log callbacks.
            return true;
        }

        /// <summary>
        /// Keeps the worse of the two results in place, using the enum's own order. It returns true
        /// when the merged value is Fatal or higher, and callers use that as the signal to stop.
        /// For example, merging Warning into Success gives Warning and returns false.
        /// </summary>
        private bool updateResult(ref HarmonyCoreResult harmony_result, HarmonyCoreResult result)
        {
            if (harmony_result < result)
            {
                harmony_result = result;
            }

            if (harmony_result >= HarmonyCoreResult.Fatal)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs one set element, or the whole root when setItem is null. Child elements are handled
        /// in document order, so a task element must come before the file elements that use it, and
        /// source and destination must come before the scan. The first child that no parser
        /// accepts, or that reports an error, ends the element with Fatal.
        /// </summary>
        private HarmonyCoreResult process(HarmonyCoreProcess p, XElement element
            , SetItem setItem
            )
        {
            HarmonyCoreResult result = HarmonyCoreResult.Success;

            string error = null;
            HarmonyState state = new HarmonyState();
            XElement err_element = null;

            if (setItem != null)
            {
                // If settask is missing or not a HarmonyTaskType name, TryParse leaves the default
                // value in state.TaskType. That value is then copied to the SetItem for Process to
                // read.
                Enum.TryParse(element.Attribute("settask")?.Value, out state.TaskType);
                setItem.TaskType = state.TaskType;

                // p.setName tags every file list item that this set creates. That tag lets
                // processSet2 log each file against its own set.
                p.setName = element.Attribute("name")?.Value;
                processSetInitialize(p, element, state);
            }
            else
            {
                p.setName = null;
            }

            // 個々のセットの解析開始
            foreach (XElement elem in element.Elements())
            {
                // ParseStateNode returns true for the four state elements even when it sets an
                // error. A state element's error therefore goes to Error, which also logs the
                // general XML parse message.
                if (ParseStateNode(p, elem, state, out error))
                {
                    if (error != null)
                    {
                        err_element = elem;
                        goto Error;
                    }
                }
                else if (ParseOtherNode(p, elem, state, out error))
                {
                    if (error != null)
                    {
                        err_element = elem;
                        goto Error2;
                    }
                }
                else
                {
                    // Reached when ParseOtherNode returns false. That covers an unknown element
                    // name, where error stays null and nothing detailed is logged, and a failed
                    // file task, where the task's error key is logged against the element.
                    err_element = elem;
                    goto Error2;
                }
            }

            // zeroでないときはセットの追加処理
            if (setItem != null && state.TaskType != HarmonyTaskType.tree)
            {
                // Tree sets skip the scan entirely. For every other task type, the check and scan
                // results merge into the set's result.
                updateResult(ref result, processSet(p, setItem, state));
            }
            return result;

        //
        // エラーのあるときはここに飛んでくる
        //
        Error:
            p.logset(HarmonyLogType.Error, "parser.error.xml", p.HarmonyName);
            // error is set whenever this label is reached from the loop. The check still guards
            // the call against a null message key.
            if (error != null)
            {
                p.logset(HarmonyLogType.Error, err_element, error);
            }
            return HarmonyCoreResult.Fatal;

        // Logs only the element-specific error, without the general XML message, because a failed
        // file task is a runtime failure rather than a parse error.
        Error2:
            if (error != null)
            {
                p.logset(HarmonyLogType.Error, err_element, error);
            }
            return HarmonyCoreResult.Fatal;
        }


        /// /////////////////////////////////////////////////////////
        /// パーサー
        /// 

        private bool processInit(HarmonyCoreProcess p)
        {
            // ベースフォルダ設定
            if (p.BaseFolder == null)
            {
                // A base folder given on the process overrides the one from Initialize and is
                // normalised to end with a backslash. The lists below are reused and cleared when
                // present, so nothing from an earlier run on the same object remains.
                p.BaseFolder = Param.BaseFolder;
            }
            else
            {
                if (!p.BaseFolder.EndsWith("\\"))
                {
                    p.BaseFolder = p.BaseFolder + "\\";
                }
            }

            // ファイル情報変数の初期化
            if (p.fileList == null)
            {
                // fileList, folderList and confirmationList are shared by every set in the run.
                // That sharing is what lets a later set see and override what an earlier set
                // registered.
                p.fileList = new FileList();
            }
            else
            {
                p.fileList.Clear();
            }

            if (p.folderList == null)
            {
                p.folderList = new FolderList();
            }
            else
            {
                p.folderList.Clear();
            }

            if (p.confirmationList == null)
            {
                p.confirmationList = new ConfirmationList();
            }
            else
            {
                p.confirmationList.Clear();
            }

            return true;
        }

        /// <summary>
        /// Drops the per-run lists so that they are not kept alive after Process returns. Other
        /// values such as setList and root stay on the process object.
        /// </summary>
        private bool processRelease(HarmonyCoreProcess p)
        {
            p.folderList = null;
            p.fileList = null;
            p.confirmationList = null;
            return true;
        }

        private bool processXml(HarmonyCoreProcess p)
        {
            string error = null;
            XElement err_element = null;

            try
            {
                // Line info is kept on the parsed elements. Later log calls receive these
                // elements, so the position of an error in the XML can be shown.
                p.root = XElement.Parse(p.Xml, LoadOptions.SetLineInfo);
            }
            catch (Exception e)
            {
                p.log(HarmonyLogType.Error, "parser.error.xml", p.HarmonyName);
                p.lograw(HarmonyLogType.Error, e.Message);
                return false;
            }

            // Either a null root or a root with any other name gives parser.error.harmony with no
            // element. Only a root named harmony goes on to set listing.
            if (p.root == null
                || p.root.Name != "harmony")
            {
                error = "parser.error.harmony";
            }
            else
            {
                // 自動フラグ
                try
                {
                    // Any exception while reading the auto attribute is swallowed, and p.autoFlag
                    // keeps its previous value.
                    string wk_auto = p.root.Attribute("auto")?.Value;
                    p.autoFlag = wk_auto.ToBoolean();
                }
                catch
                {
                }

                if (p.setList == null)
                {
                    p.setList = new SetList();
                }
                else
                {
                    p.setList.Clear();
                }

                // Descendants finds set elements at any depth, in document order. That order
                // becomes the processing order used by Process.
                foreach (XElement s in p.root.Descendants("set"))
                {
                    string wk_name = s.Attribute("name")?.Value;
                    if (wk_name == null)
                    {
                        error = "parser.error.noname";
                        err_element = s;
                        goto Over;
                    }

                    // Add returning false marks a repeated name, and the whole XML is rejected.
                    // Because of this check, set names can serve as unique keys when callers pass
                    // SetName.
                    if (!p.setList.Add(wk_name, s))
                    {
                        error = "parser.error.samename";
                        err_element = s;
                        goto Over;
                    }
                }

                return true;
            }

        // Reached for a wrong root, a set without a name, or a duplicate set name. The general
        // message is logged, then the specific key, which points at the offending element when one
        // was found.
        Over:
            p.log(HarmonyLogType.Error, "parser.error.xml", p.HarmonyName);
            if (error != null)
            {
                p.log(HarmonyLogType.Error, err_element, error);
            }
            return false;
        }

        private bool processCheck(HarmonyCoreProcess p)
        {
            // Missing required callbacks throw rather than return false. Such a request is treated
            // as a caller bug, not as bad job data.
            if (p == null)
            {
                throw new ArgumentNullException();
            }

            // 必須指定がなかったらException
            if (p.HarmonyName == null)
            {
                throw new ArgumentException();
            }

            if (p.Core == null)
            {
                throw new ArgumentException();
            }

            if (p.Log == null)
            {
                throw new ArgumentException();
            }

            if (p.Report == null)
            {
                throw new ArgumentException();
            }

            if (p.Status == null)
            {
                throw new ArgumentException();
            }

            if (p.Confirm == null)
            {
                // Without a Confirm callback, every confirmation request is answered with YesAll
                // straight away. DeleteConfirm and CopyConfirm items are then handled as if they
                // had been approved.
                p.Confirm = (x, y) =>
                {
                    // ダミー処理
                    y.ReplyAll(ConfirmationListReply.YesAll);
                    return;
                };
            }

            if (p.Xml == null)
            {
                throw new ArgumentException();
            }

            // The XML text is capped at HarmonyConst.MaxHarmonySize characters before it is
            // parsed.
            if (p.Xml.Length > HarmonyConst.MaxHarmonySize)
            {
                throw new InvalidDataException();
            }

            return true;
        }

        /// <summary>
        /// Handles the four state elements: task, option, source and destination. It returns false
        /// only for other names, so the caller can try ParseOtherNode next. p may be null, in which
        /// case source and destination are stored in state without resolving any folder.
        /// </summary>
        public bool ParseStateNode(HarmonyCoreProcess p, XElement element, HarmonyState state, out string error)
        {
            error = null;

            switch (element.Name.LocalName)
            {
                case "task":
                    // option and option2 hold task arguments. For generate.key they are the
                    // algorithm and the curve, and for harmony.sign.and.rename option names the
                    // file to sign. They stay in state until a later task element replaces them.
                    if (element.Attribute("option") != null)
                    {
                        state.Option = element.Attribute("option").Value;
                    }

                    if (element.Attribute("option2") != null)
                    {
                        state.Option2 = element.Attribute("option2").Value;
                    }

                    // The task name is trimmed and lowercased. processFile can then match it
                    // exactly against its list of known names.
                    state.Task = element.Value.Trim().ToLower();
                    break;

                case "option":

                    // A missing name attribute yields null, which falls to the default case and
                    // reports an invalid option name.
                    string ss_setting_name = element.Attribute("name")?.Value;

                    switch (ss_setting_name)
                    {
                        case "confirmdelete":
                            try
                            {
                                state.ConfirmDelete = element.Value.ToBoolean();
                            }
                            catch
                            {
                                error = "core.xml.invalidoption.value";
                            }
                            break;

                        case "confirmoverwrite":
                            try
                            {
                                state.ConfirmOverwrite = element.Value.ToBoolean();
                            }
                            catch
                            {
                                error = "core.xml.invalidoption.value";
                            }
                            break;

                        default:
                            error = "core.xml.invalidoption.name";
                            break;
                    }

                    break;

                case "source":
                    state.SourceFolder = element.Value.Trim();
                    if (p != null)
                    {
                        // ソースパス解決
                        // パスが途中の場合はルートパスをつける。

                        string resolve_source_folder;
                        // The resolved folder can be null, for example when the path is relative
                        // and relative paths are not allowed. A null entry then fails
                        // processSet_check as an empty source folder.
                        _setupFolder(p, out resolve_source_folder, state.SourceFolder);

                        // In tree mode a later source element replaces the first entry instead of
                        // adding one. getSourceFile reads only that first entry. For example,
                        // sources A then B give the list [B] in tree mode and [A, B] in any other
                        // mode.
                        if (state.TaskType == HarmonyTaskType.tree && p.sourceFolderList.Count > 0)
                        {
                            // ツリーモードの時は最優先以外はリストしない
                            p.sourceFolderList[0] = resolve_source_folder;
                        }
                        else
                        {
                            p.sourceFolderList.Add(resolve_source_folder);
                        }
                    }
                    break;

                case "destination":
                    state.DestinationFolder = element.Value.Trim();
                    // The resolved destination is written straight into p.destinationFolder. A
                    // later destination element, even in a later set, replaces it, and an
                    // unresolvable one sets it to null.
                    if (p != null)
                    {
                        // インストール先URL解決
                        _setupFolder(p, out p.destinationFolder, state.DestinationFolder);
                    }
                    break;

                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Dispatches a file element by the most recent task element. If no task has been seen, or
        /// its name is unknown, the element fails with core.xml.invalidtask.
        /// </summary>
        private bool processFile(HarmonyCoreProcess p, XElement element, HarmonyState state, ref string error)
        {
            bool b;

            switch (state.Task)
            {
                case "generate.key":
                    b = processFile_generate_key(p, element, state, ref error);
                    break;

                case "load.key":
                    b = processFile_load_key(p, element, state, ref error);
                    break;

                case "load.version":
                    b = processFile_load_version(p, element, state, ref error);
                    break;

                case "harmony.sign.and.rename":
                    b = processFile_harmony_sign_and_rename(p, element, state, ref error);
                    break;

                default:
                    error = "core.xml.invalidtask";
                    return false;
            }

            return b;
        }

        /// <summary>
        /// With no destination folder the file name is taken relative to the base folder. For
        /// example, base C:\work\ and file key.xml give C:\work\key.xml.
        /// </summary>
        private string getDestinationFile(HarmonyCoreProcess p, string filename)
        {
            if (p.destinationFolder == null || p.destinationFolder == "")
            {
                return p.BaseFolder + filename;
            }
            else
            {
                return p.destinationFolder + filename;
            }
        }

        /// <summary>
        /// Only the first source folder is used for single-file tasks. In tree mode that is the
        /// most recent source element.
        /// </summary>
        private string getSourceFile(HarmonyCoreProcess p, string filename)
        {
            string given_folder;
            if (p.sourceFolderList.Count != 0)
            {
                given_folder = p.sourceFolderList[0];
            }
            else
            {
                given_folder = null;
            }

            if (given_folder == null || given_folder == "")
            {
                return p.BaseFolder + filename;
            }
            else
            {
                return given_folder + filename;
            }
        }

        private bool processFile_load_key(HarmonyCoreProcess p, XElement element, HarmonyState state, ref string error)
        {
            XElement xdoc;
            // Loads a key file in the layout that processFile_load_key expects: a root whose
            // direct children include algorithm and privatekey. A file written by
            // processFile_generate_key fits this layout. The key is kept on p.ecdsaKey for a later
            // harmony.sign.and.rename task.
            string source_file = element.Value.Trim();

            string path = getSourceFile(p, source_file);

            try
            {
                xdoc = XElement.Load(path, LoadOptions.SetLineInfo);
            }
            catch (Exception e)
            {
                p.lograw(HarmonyLogType.Error, source_file + ": " + e.Message);
                error = "core.error.read.file";
                return false;
            }

            // The algorithm and privatekey elements must be direct children of the loaded root.
            // Anything else, including an algorithm other than ecdsa, falls through to
            // core.error.read.keyfile.
            XElement e_algorithm = xdoc.Element("algorithm");
            if (e_algorithm != null)
            {
                XElement ecdsa_privatekey = xdoc.Element("privatekey");

                if (ecdsa_privatekey != null)
                {
                    string alg = e_algorithm.Value.Trim().ToLower();

                    if (alg == "ecdsa")
                    {
                        try
                        {
                            // The privatekey text is turned back into bytes with
                            // kid.text.Trans64.StringToByte and imported as a full CNG ECC private
                            // blob, the same blob format generate.key exports.
                            p.ecdsaKey = new ECDsaCng(CngKey.Import(kid.text.Trans64.StringToByte(ecdsa_privatekey.Value.Trim()), CngKeyBlobFormat.EccPrivateBlob));
                        }
                        catch
                        {
                            goto Error;
                        }
                        // SHA-256 is set as the hash, so SignData in the signing task hashes its
                        // input with SHA-256 before signing.
                        p.ecdsaKey.HashAlgorithm = CngAlgorithm.Sha256;

                        return true;
                    }
                }
            }

            Error:
            error = "core.error.read.keyfile";
            return false;
        }


        /// <summary>
        /// Signs the file named by the task's option attribute, writes a sign XML file to the file
        /// element's destination path, then renames the signed file to include the product version.
        /// It needs p.versionInfo from an earlier load.version task and p.ecdsaKey from an earlier
        /// load.key task. Without them, or without option, it fails with core.error.task.prepare.
        /// </summary>
        private bool processFile_harmony_sign_and_rename(HarmonyCoreProcess p, XElement element, HarmonyState state, ref string error)
        {
            string dest_file = element.Value.Trim();
            string path_dest = getDestinationFile(p, dest_file);
            string signer = null;

            string path_source = null;

            // All three preconditions must hold together. These values are not reset between sets,
            // so the key and version may come from tasks in an earlier set of the same run.
            if (p.versionInfo != null && p.ecdsaKey != null && state.Option != null)
            {
                path_source = getSourceFile(p, state.Option);       // <option>

                try
                {
                    // The signer name is the option's file name without its extension. For
                    // example, tool.exe gives tool.
                    signer = System.IO.Path.GetFileNameWithoutExtension(state.Option);
                }
                catch
                {
                }

                string newfile;
                byte[] file_value;
                try
                {
                    // The whole source file is read into memory, because its bytes are both signed
                    // and counted for the size element.
                    file_value = System.IO.File.ReadAllBytes(path_source);
                }
                catch
                {
                    p.log(HarmonyLogType.Error, "core.error.read.sourcefile", state.Option);
                    return false;
                }

                byte[] signeddata;

                // The signed data is the UTF-8 signer name, then the file's major and minor
                // version numbers as written by BinaryWriter, then the raw file bytes. Byte arrays
                // carry no length prefix, so anyone checking the signature must rebuild exactly
                // this byte sequence.
                using (MemoryStream ms = new MemoryStream())
                {
                    using (BinaryWriter bw = new BinaryWriter(ms))
                    {
                        // Signerを加える
                        bw.Write(Encoding.UTF8.GetBytes(signer));

                        // Versionを加える
                        bw.Write(p.versionInfo.FileMajorPart);
                        bw.Write(p.versionInfo.FileMinorPart);

                        // File内容を加える
                        bw.Write(file_value);

                        // The stream is rewound so that SignData reads the payload from the start
                        // rather than from the end of what was written.
                        ms.Position = 0;

                        try
                        {
                            // A signing failure reuses the keyfile error key, just as a bad key
                            // does in load.key.
                            signeddata = p.ecdsaKey.SignData(ms);
                        }
                        catch
                        {
                            error = "core.error.read.keyfile";
                            return false;
                        }
                    }
                }

                XmlDocument xml = new XmlDocument();
                XmlDeclaration header = xml.CreateXmlDeclaration("1.0", "UTF-8", null);
                xml.AppendChild(header);

                // The root element and the signature child are both named sign. The document holds
                // the signer, the current date in yyyy-MM-dd form, the file size, the major and
                // minor version, and the signature text.
                XmlElement eRoot = xml.CreateElement("sign");

                XmlElement eName = xml.CreateElement("name");
                eName.InnerText = signer;
                eRoot.AppendChild(eName);

                XmlElement eDate = xml.CreateElement("date");
                eDate.InnerText = DateTime.Now.ToString("yyyy-MM-dd");
                eRoot.AppendChild(eDate);

                XmlElement eSize = xml.CreateElement("size");
                eSize.InnerText = file_value.Length.ToString();
                eRoot.AppendChild(eSize);

                XmlElement eVersion = xml.CreateElement("version");

                XmlElement eMajor = xml.CreateElement("major");
                eMajor.InnerText = p.versionInfo.FileMajorPart.ToString();
                eVersion.AppendChild(eMajor);
                XmlElement eMinor = xml.CreateElement("minor");
                eMinor.InnerText = p.versionInfo.FileMinorPart.ToString();
                eVersion.AppendChild(eMinor);

                eRoot.AppendChild(eVersion);

                XmlElement eSign = xml.CreateElement("sign");
                // The raw signature bytes are turned into text with kid.text.Trans64.ByteToString,
                // the counterpart of the StringToByte call used when loading keys.
                eSign.InnerText = kid.text.Trans64.ByteToString(signeddata);
                eRoot.AppendChild(eSign);

                xml.AppendChild(eRoot);
                try
                {
                    // kid.gl.ResolveFile is called on the target path before saving, and any
                    // exception from either call is reported as core.error.write.file.
                    kid.gl.ResolveFile(path_dest);
                    xml.Save(path_dest);
                }
                catch
                {
                    error = "core.error.write.file";
                    return false;
                }
                p.log(HarmonyLogType.Normal, "core.success.write.file", Path.GetFileName(path_dest));

                // The product version is inserted before the extension, and the dot is kept on
                // both sides. For example, C:\src\tool.exe with ProductVersion 1.2 becomes
                // C:\src\tool.1.2.exe, and a path with no dot becomes path.1.2.
                int i = path_source.LastIndexOf('.');
                if (i == -1)
                {
                    newfile = path_source + "." + p.versionInfo.ProductVersion;
                }
                else
                {
                    newfile = path_source.Substring(0, i + 1) + p.versionInfo.ProductVersion + path_source.Substring(i, path_source.Length - i);
                }

                // Renaming happens only after the sign file has been saved. A failed rename
                // therefore still leaves the sign file written.
                if (!commonRenameFile(p, path_source, newfile))
                {
                    p.log(HarmonyLogType.Error, "core.error.rename.file", state.Option);
                    return false;
                }
                p.log(HarmonyLogType.Normal, "core.success.rename.file", Path.GetFileName(newfile));

                return true;
            }

            error = "core.error.task.prepare";
            return false;
        }

        /// <summary>
        /// Moves source to dest. An existing dest is deleted only when AskOverwrite exists and
        /// returns true. Otherwise it stays, and File.Move then throws because the destination
        /// exists, which is reported here as false.
        /// </summary>
        private bool commonRenameFile(HarmonyCoreProcess p, string source, string dest)
        {
            if (File.Exists(dest))
            {
                // 上書きの確認
                if (p.AskOverwrite != null && p.AskOverwrite(source, dest))
                {
                    File.Delete(dest);
                }
            }

            try
            {
                File.Move(source, dest);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the version resource of the given source file into p.versionInfo. Later signing
        /// tasks use its file major and minor parts and its product version.
        /// </summary>
        private bool processFile_load_version(HarmonyCoreProcess p, XElement element, HarmonyState state, ref string error)
        {
            string path;

            string source_file = element.Value.Trim();

            path = getSourceFile(p, source_file);

            try
            {
                // A missing file throws and is logged against the element. error stays null, so
                // process logs no second message for this failure.
                p.versionInfo = FileVersionInfo.GetVersionInfo(path);
            }
            catch
            {
                p.log(HarmonyLogType.Error, element, "core.error.read.version", source_file);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates a new ECDSA key and writes it to an XML file in the destination folder. option
        /// must be ecdsa and option2 chooses the curve. The saved file has the layout that load.key
        /// reads back.
        /// </summary>
        private bool processFile_generate_key(HarmonyCoreProcess p, XElement element, HarmonyState state, ref string error)
        {
            string dest_file = getDestinationFile(p, element.Value.Trim());
            byte[] publickey = null;
            byte[] privatekey = null;

            // The curve and algorithm names are lowercased for the comparisons below. The XML
            // stores them uppercased.
            string saved_curve = state.Option2?.ToLower();
            string alg = state.Option?.ToLower();

            if (alg == "ecdsa")
            {
                // The private key must be exportable as plaintext, or the EccPrivateBlob export
                // below would fail. Usage is limited to signing.
                CngKeyCreationParameters param = new CngKeyCreationParameters();
                param.ExportPolicy = CngExportPolicies.AllowPlaintextArchiving;
                param.KeyUsage = CngKeyUsages.Signing;

                CngAlgorithm ecalg;
                if (saved_curve == "p-256")
                {
                    ecalg = CngAlgorithm.ECDsaP256;
                }
                else if (saved_curve == "p-384")
                {
                    ecalg = CngAlgorithm.ECDsaP384;
                }
                else if (saved_curve == "p-521")
                {
                    ecalg = CngAlgorithm.ECDsaP521;
                }
                else
                {
                    // 曲線指定が不正な場合はデフォルトを利用する
                    ecalg = CngAlgorithm.ECDsaP256;
                }

                // A null key name creates a key that is not stored in a key container. The key
                // object is disposed once both blobs have been exported.
                using (CngKey key = CngKey.Create(ecalg, null, param))
                {
                    publickey = key.Export(CngKeyBlobFormat.EccPublicBlob);
                    privatekey = key.Export(CngKeyBlobFormat.EccPrivateBlob);
                }
            }

            // Reached for any algorithm other than ecdsa, since only that branch fills the two
            // blobs.
            if (publickey == null || privatekey == null)
            {
                error = "core.generatekey.failure";
                return false;
            }

            // 分解
            if (privatekey.Length < 8)
            {
                error = "core.generatekey.failure";
                return false;
            }

            // The private blob starts with an 8-byte header whose second 4-byte field is the
            // coordinate length in bytes.
            UInt32 length = BitConverter.ToUInt32(privatekey, 4);
            // The header is followed by X and Y of that length, then D of that length. For P-256
            // the length is 32, so the blob must be 8 + 64 + 32 = 104 bytes.
            UInt32 blobLength = 8 + (length * 2) + length;
            if (privatekey.Length != blobLength)
            {
                error = "core.generatekey.failure";
                return false;
            }

            // X and Y are copied as one block straight after the header.
            byte[] publickey_xy = new byte[length * 2];
            Array.Copy(privatekey, 8, publickey_xy, 0, length * 2);

            // D, the private scalar, follows X and Y and starts at offset 8 + 2 × length. For
            // P-256 that is offset 72.
            byte[] privatekey_d = new byte[length];
            Array.Copy(privatekey, 8 + (length * 2), privatekey_d, 0, length);


            // The key file contains the algorithm, the curve text, the full public and private
            // blobs, and the bare X|Y and D values, all as kid.text.Trans64 text.
            XmlDocument xml = new XmlDocument();
            XmlDeclaration header = xml.CreateXmlDeclaration("1.0", "UTF-8", null);
            xml.AppendChild(header);

            // XMLファイルの作成
            XmlElement eRoot = xml.CreateElement("key");

            XmlElement eAlg = xml.CreateElement("algorithm");
            eAlg.InnerText = alg.ToUpper();
            eRoot.AppendChild(eAlg);

            XmlElement eCurve = xml.CreateElement("curve");
            eCurve.InnerText = saved_curve?.ToUpper();
            eRoot.AppendChild(eCurve);

            XmlElement ePublicKey = xml.CreateElement("publickey");
            ePublicKey.InnerText = kid.text.Trans64.ByteToString(publickey);
            eRoot.AppendChild(ePublicKey);

            XmlElement ePublicKey_xy = xml.CreateElement("publickey_xy");
            ePublicKey_xy.InnerText = kid.text.Trans64.ByteToString(publickey_xy);
            eRoot.AppendChild(ePublicKey_xy);

            XmlElement ePrivateKey = xml.CreateElement("privatekey");
            ePrivateKey.InnerText = kid.text.Trans64.ByteToString(privatekey);
            eRoot.AppendChild(ePrivateKey);

            XmlElement ePrivateKey_d = xml.CreateElement("privatekey_d");
            ePrivateKey_d.InnerText = kid.text.Trans64.ByteToString(privatekey_d);
            eRoot.AppendChild(ePrivateKey_d);

            bool result = true;

            xml.AppendChild(eRoot);
            try
            {
                kid.gl.ResolveFile(dest_file);
                xml.Save(dest_file);
            }
            catch
            {
                result = false;
                error = "core.error.write.file";
            }

            // All key byte arrays are wiped whether or not the save succeeded.
            Array.Clear(publickey, 0, publickey.Length);
            Array.Clear(privatekey, 0, privatekey.Length);

            Array.Clear(publickey_xy, 0, publickey_xy.Length);
            Array.Clear(privatekey_d, 0, privatekey_d.Length);

            return result;
        }

        /// <summary>
        /// Accepts only file elements and runs their task. It returns false both for other element
        /// names and for a failed task. process tells the two cases apart by whether error was set.
        /// </summary>
        public bool ParseOtherNode(HarmonyCoreProcess p, XElement element, HarmonyState state, out string error)
        {
            error = null;

            // Element names are compared by local name, so a namespace prefix does not matter.
            if (element.Name.LocalName == "file")
            {
                if (!processFile(p, element, state, ref error))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// These three overloads differ only in how much detail the HarmonyStatus carries: job,
        /// set, or set and file. Each sends only when Checker.Check() returns true.
        /// </summary>
        private void status(HarmonyCoreProcess p, HarmonyStatusType type)
        {
            if (Checker.Check())
            {
                p.Status(new HarmonyStatus(type, p.HarmonyName));
            }
        }
        private void status(HarmonyCoreProcess p, HarmonyStatusType type, string setName)
        {
            if (Checker.Check())
            {
                p.Status(new HarmonyStatus(type, p.HarmonyName, setName));
            }
        }
        private void status(HarmonyCoreProcess p, HarmonyStatusType type, string setName, string fileName)
        {
            if (Checker.Check())
            {
                p.Status(new HarmonyStatus(type, p.HarmonyName, setName, fileName));
            }
        }

        /// /////////////////////////////////////////////////////////
        /// 処理
        /// 

        private void processSetInitialize(HarmonyCoreProcess p, XElement element, HarmonyState state)
        {
            // source-destination対応で、ソースはクリア
            p.sourceFolderList.Clear();
        }

        /// <summary>
        /// Runs the file system work after every set has been scanned. Confirmation is requested
        /// first, so a person can answer while the phases that need no answer run. Folders are
        /// created before files are copied into them, files are handled before folders are removed,
        /// and a stop request is checked between phases.
        /// </summary>
        private HarmonyCoreResult processSet2(HarmonyCoreProcess p)
        {
            /// 第2処理
            /// 
            /// 対話型の作業のため、そこは先行して処理。
            /// ファイルの削除とコピー
            /// 

            HarmonyCoreResult harmony_result = HarmonyCoreResult.Success;

            // 確認リストの生成と人の確認依頼
            p.confirmationList.Prepare(p.folderList, p.fileList);
            // Builds the confirmation list from the scanned folders and files and sends the
            // request, then calls Confirm. That call may wait for a person or, with the default
            // callback, answer YesAll straight away.
            p.confirmationList.Request(p.folderList, p.fileList);

            // 人を待つ
            p.Confirm(p.folderList, p.confirmationList);

            // CheckStop is called before Abort is read, so a stop requested during confirmation is
            // turned into an abort here.
            p.Core.CheckStop();
            if (p.Core.Abort)
            {
                return HarmonyCoreResult.Abort;
            }

            // フォルダの作成
            if (updateResult(ref harmony_result, processSet2_createfolder(p)))
            {
                // A Fatal or worse result from folder creation returns before any file is touched.
                return harmony_result;
            }

            p.Core.CheckStop();
            if (p.Core.Abort)
            {
                return HarmonyCoreResult.Abort;
            }

            // ノーマルファイルのコピー・削除を開始する
            // single-thread
            if (updateResult(ref harmony_result, processSet2_file(p)))
            {
                return harmony_result;
            }

            p.Core.CheckStop();
            if (p.Core.Abort)
            {
                return HarmonyCoreResult.Abort;
            }

            // 確認の返答が得られたファイルを処理する
            if (updateResult(ref harmony_result, processSet2_request(p)))
            {
                return harmony_result;
            }

            p.Core.CheckStop();
            if (p.Core.Abort)
            {
                return HarmonyCoreResult.Abort;
            }

            // 空になったフォルダは削除しておく
            updateResult(ref harmony_result, processSet2_deletefolder(p));

            // Empty-folder removal runs last because the deletes above may only now have emptied
            // those folders.
            return harmony_result;
        }

        /// <summary>
        /// Handles the answers to confirmation requests until the list reports Complete or gives
        /// up. Only affirmative answers lead to a delete or copy. Any other answer leaves the file
        /// alone and the loop takes the next reply.
        /// </summary>
        private HarmonyCoreResult processSet2_request(HarmonyCoreProcess p)
        {
            HarmonyCoreResult harmony_result = HarmonyCoreResult.Success;

            FileListKey key;
            ConfirmationListReply reply;

            while (true)
            {
                // Each call returns the state of the list and, when a reply is ready, the key and
                // answer of one item.
                ConfirmationListState state = p.confirmationList.GetReply(out key, out reply);

                if (state == ConfirmationListState.Complete)
                {
                    // すべて終わってた
                    break;
                }
                else if (state == ConfirmationListState.Requesting)
                {
                    // まだ確認が終わってないやつがあるので待つ。ここにきたときには中止は降りてないので、ファイル確認が終わるのを待つ
                    System.Threading.Thread.Sleep(200);
                    // While answers are still pending, the loop polls every 200 ms and leaves with
                    // Abort as soon as a stop request turns into an abort.
                    p.Core.CheckStop();
                    if (p.Core.Abort)
                    {
                        return HarmonyCoreResult.Abort;
                    }
                    continue;
                }
                else if (state == ConfirmationListState.Replyed)
                {
                    // 返答が得られたので処理
                    FileListItem item;
                    // A key with no matching item is ignored, and the loop goes on to the next
                    // reply.
                    p.fileList.fileList.TryGetValue(key, out item);
                    if (item != null)
                    {
                        if (Extensions.IsAffirmative(reply))
                        {
                            // 削除であれば削除作業
                            if (item.task == FileListTask.Delete
                                || item.task == FileListTask.DeleteConfirm)
                            {
                                if (updateResult(ref harmony_result, processSet2_file_delete(p, item)))
                                {
                                    return harmony_result;
                                }
                                // A handled delete skips the copy check, since one item has only
                                // one task.
                                continue;
                            }

                            // コピーであればコピー
                            if (item.task == FileListTask.Copy
                                || item.task == FileListTask.CopyConfirm)
                            {
                                if (updateResult(ref harmony_result, processSet2_file_copy(p, item)))
                                {
                                    return harmony_result;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // あきらめられてた
                    if (state == ConfirmationListState.Abort)
                    {
                        // An abort from the confirmation side sets p.Core.Stop. The following
                        // CheckStop calls and the Over handling in Process then treat the run as
                        // aborted.
                        harmony_result = HarmonyCoreResult.Abort;
                        p.Core.Stop = true;
                    }
                    break;
                }
            }

            return harmony_result;
        }

        /// <summary>
        /// Deletes one file through Param.DeleteFile and logs the result against the item's set. A
        /// failure gives Error, and the caller carries on with the next item.
        /// </summary>
        private HarmonyCoreResult processSet2_file_delete(HarmonyCoreProcess p, FileListItem item)
        {
            HarmonyCoreResult harmony_result = HarmonyCoreResult.Success;

            // Checked before every single file, so a stop request takes effect between files.
            p.Core.CheckStop();
            if (p.Core.Abort)
            {
                return HarmonyCoreResult.Abort;
            }

            // ここで処理が終わったので、自分自身は処理をしないのフラグ
            // ロールバック機構が必要になったらOldにしておかなきゃならないので、この策はやめ(sync)
            item.task = FileListTask.None;

            // The task is cleared before the delete is tried, so a later pass never handles this
            // item again, even if the delete fails.
            string urlFile = p.folderList.GetDestName(item);
            status(p, HarmonyStatusType.Deleting, item.set_name, urlFile);

            // なんか邪魔が入って削除できないかもしれない
            try
            {
                // Uses the delete delegate from Initialize, which is File.Delete unless the caller
                // supplied one.
                Param.DeleteFile(urlFile);
                p.logset2(item.set_name, HarmonyCoreResult.Success, "core.success.delete.file", urlFile);
            }
            catch
            {
                p.logset2(item.set_name, HarmonyCoreResult.Error, "core.error.delete.file", urlFile);
                updateResult(ref harmony_result, HarmonyCoreResult.Error);
            }

            return harmony_result;
        }

        /// <summary>
        /// Copies one file from its source folder to its destination and overwrites any existing
        /// file. A failure is logged and gives Error, like a failed delete.
        /// </summary>
        private HarmonyCoreResult processSet2_file_copy(HarmonyCoreProcess p, FileListItem item)
        {
            HarmonyCoreResult harmony_result = HarmonyCoreResult.Success;

            p.Core.CheckStop();
            if (p.Core.Abort)
            {
                return HarmonyCoreResult.Abort;
            }

            // ここで処理が終わったので、自分自身は処理をしないのフラグ
            item.task = FileListTask.None;

            // Source and destination paths come from folderList, using the folder ids stored on
            // the item when it was scanned.
            string wk_source_urlFile = p.folderList.GetSourceName(item);
            string wk_dest_urlFile = p.folderList.GetDestName(item);

            status(p, HarmonyStatusType.Copying, item.set_name, wk_dest_urlFile);

            // なんか邪魔が入ってコピーできないかもしれない
            try
            {
                // The overwrite argument is true. A CopyConfirm item reaches this point only after
                // an affirmative answer, and a Copy item never needed one.
                File.Copy(wk_source_urlFile, wk_dest_urlFile, true);
                p.logset2(item.set_name, HarmonyCoreResult.Success, "core.success.copy.file", wk_dest_urlFile);
            }
            catch
            {
                p.logset2(item.set_name, HarmonyCoreResult.Error, "core.error.copy.file", wk_dest_urlFile);
                updateResult(ref harmony_result, HarmonyCoreResult.Error);
            }

            return harmony_result;
        }

        /// <summary>
        /// Handles the files that need no confirmation, and only files: items with a null file name
        /// are folders and are skipped. All deletes run before any copy. DeleteConfirm and
        /// CopyConfirm items are left for processSet2_request.
        /// </summary>
        private HarmonyCoreResult processSet2_file(HarmonyCoreProcess p)
        {
            HarmonyCoreResult harmony_result = HarmonyCoreResult.Success;

            // ファイルの削除
            foreach (FileListItem item in p.fileList.scanList
                .Where(a => a.key.filename != null && a.task == FileListTask.Delete))
            {
                // Stops at the first result that updateResult treats as stopping, which is Fatal
                // or worse, such as Abort.
                if (updateResult(ref harmony_result, processSet2_file_delete(p, item)))
                {
                    return harmony_result;
                }
            }

            // ファイルのコピー
            foreach (FileListItem item in p.fileList.scanList
                .Where(a => a.key.filename != null && a.task == FileListTask.Copy))
            {
                if (updateResult(ref harmony_result, processSet2_file_copy(p, item)))
                {
                    return harmony_result;
                }
            }

            return harmony_result;
        }

        /// <summary>
        /// Creates every destination folder marked Copy. Source scans mark each of their folders
        /// that way, so every folder a copied file needs should exist before the copies start.
        /// </summary>
        private HarmonyCoreResult processSet2_createfolder(HarmonyCoreProcess p)
        {
            HarmonyCoreResult harmony_result = HarmonyCoreResult.Success;

            // フォルダをきょじゃんぶんのコピー
            foreach (FileListItem item in p.fileList.scanList.Where(a => a.key.filename == null && a.task == FileListTask.Copy))
            {
                // A stop request is honoured between folders.
                p.Core.CheckStop();
                if (p.Core.Abort)
                {
                    return HarmonyCoreResult.Abort;
                }

                string wk_dest_urlFile = p.folderList.GetDestName(item);
                DirectoryInfo di = new DirectoryInfo(wk_dest_urlFile);
                if (!di.Exists)
                {
                    try
                    {
                        di.Create();
                        p.logset2(item.set_name, HarmonyCoreResult.Success, "core.success.create.folder", wk_dest_urlFile);
                    }
                    catch
                    {
                        // A failed folder creation is logged but leaves the result unchanged.
                        // Copies into that folder then fail one by one and report Error there.
                        p.logset2(item.set_name, HarmonyCoreResult.Error, "core.error.create.folder", wk_dest_urlFile);
                        // 解決できないときはignore。そのフォルダにファイルも含まれていった場合は当然失敗する
                        // フォルダの表示にはあわて表示がでる
                    }
                }
            }

            return harmony_result;
        }

        /// <summary>
        /// Removes destination folders marked Delete, but only when they are empty at this point,
        /// for example after their files were deleted above.
        /// </summary>
        private HarmonyCoreResult processSet2_deletefolder(HarmonyCoreProcess p)
        {
            HarmonyCoreResult harmony_result = HarmonyCoreResult.Success;

            // フォルダの削除
            // 逆順にする必要あり
            foreach (FileListItem item in p.fileList.scanList.Where(a => a.key.filename == null && a.task == FileListTask.Delete).Reverse())
            {
                // A stop request is honoured between folders.
                p.Core.CheckStop();
                if (p.Core.Abort)
                {
                    return HarmonyCoreResult.Abort;
                }

                // The emptiness check is outside the try block, so only a failed delete is caught
                // and reported here.
                string wk_dest_urlFile = p.folderList.GetDestName(item);

                // フォルダにファイルが入ってるかみる
                if (!Directory.EnumerateFileSystemEntries(wk_dest_urlFile).Any())
                {
                    status(p, HarmonyStatusType.Deleting, item.set_name, wk_dest_urlFile);

                    DirectoryInfo di = new DirectoryInfo(wk_dest_urlFile);
                    try
                    {
                        // DirectoryInfo.Delete without arguments removes only an empty folder. If
                        // a file appeared since the check, the delete fails and is reported as
                        // Error.
                        di.Delete();
                        p.logset2(item.set_name, HarmonyCoreResult.Success, "core.success.delete.folder", wk_dest_urlFile);
                    }
                    catch
                    {
                        p.logset2(item.set_name, HarmonyCoreResult.Error, "core.error.delete.folder", wk_dest_urlFile);
                        updateResult(ref harmony_result, HarmonyCoreResult.Error);
                        // 解決できないときはignore。よそでファイルが作られていたときに失敗する。
                        // エラー表示になる
                    }
                }
            }

            return harmony_result;
        }

        /// <summary>
        /// Checks the set's folders, then scans them into the file list. A Fatal check result
        /// returns before any scan, and a stop request between the two steps returns Abort.
        /// </summary>
        private HarmonyCoreResult processSet(HarmonyCoreProcess p, SetItem setItem, HarmonyState state)
        {
            HarmonyCoreResult harmony_result = HarmonyCoreResult.Success;

            // This status carries no set name, and it can be skipped by the Checker gate.
            status(p, HarmonyStatusType.Preparing);

            p.Core.CheckStop();
            if (p.Core.Abort)
            {
                return HarmonyCoreResult.Abort;
            }

            // A check failure returns Fatal at once, so no items from this set enter the file
            // list.
            if (updateResult(ref harmony_result, processSet_check(p, setItem, state)))
            {
                return harmony_result;
            }

            p.Core.CheckStop();
            if (p.Core.Abort)
            {
                return HarmonyCoreResult.Abort;
            }

            // The scan only marks items; no file is changed until processSet2 runs.
            updateResult(ref harmony_result, processSet_preprocess(p, setItem, state));
            return harmony_result;
        }

        /// <summary>
        /// Scans the set's source folders, and for sync sets also its destination, into the shared
        /// file list. The order matters: a source scan clears delete marks on files it finds, and
        /// the destination scan marks for deletion only entries that no scan has registered yet.
        /// </summary>
        private HarmonyCoreResult processSet_preprocess(HarmonyCoreProcess p, SetItem setItem, HarmonyState state)
        {
            HarmonyCoreResult harmony_result = HarmonyCoreResult.Success;

            // An invalid set only registers its source files with no task. A later sync set's
            // destination scan then finds them already listed and leaves them alone, so files
            // belonging to sets that were not run are not deleted.
            if (setItem.InvalidFlag)
            {
                // 処理抑止時（最低限だけ処理）

                // ソースの列挙
                foreach (string folder in p.sourceFolderList)
                {
                    // Every source folder is registered against the same destination root. Several
                    // sources overlay one destination tree.
                    DirectoryInfo di_source = new DirectoryInfo(folder);
                    if (di_source == null)
                    {
                        // ルートフォルダの参照ができなければだめぽ
                        return HarmonyCoreResult.Fatal;
                    }

                    // The merged result is returned as is. This path does not check it for Fatal
                    // between source folders.
                    updateResult(ref harmony_result, processSet_preprocess_sourcefolder_invalid(p
                        , setItem
                        , state
                        , di_source
                        , ""
                        , null
                    ));
                }

                return harmony_result;
            }

            // 処理全体（Preview）
            foreach (string folder in p.sourceFolderList)
            {
                // ソースの列挙

                // ※ソースのパターンには複数のフォルダがあり得るため、相対フォルダパスでは足りない
                // ※しかし、FileListGenerationはDestinationFolderを基準にしてるため、相対フォルダパスがあれば足りる
                // ソースの処理をすると、リストの処理途中でフォルダが追加されるため、副作用のないように単一スレッドではだめぽ

                DirectoryInfo directory_source = new DirectoryInfo(folder);

                // new DirectoryInfo never returns null. Missing folders were already rejected by
                // processSet_check.
                if (directory_source == null)
                {
                    // ルートフォルダの参照ができなければだめぽ
                    return HarmonyCoreResult.Fatal;
                }

                // An empty relative path and a null parent start the recursion at the destination
                // root.
                HarmonyCoreResult result = processSet_preprocess_sourcefolder(p
                    , setItem
                    , state
                    , directory_source
                    , ""
                    , null
                );
                if (result == HarmonyCoreResult.Fatal)
                {
                    return harmony_result;
                }
                updateResult(ref harmony_result, result);
            }

            // Only sync sets enumerate the destination. Other task types never mark anything for
            // deletion, so extra files in the destination are kept.
            if (state.TaskType == HarmonyTaskType.sync)
            {
                // インストール先の列挙
                DirectoryInfo directory_dest = new DirectoryInfo(p.destinationFolder);

                if (directory_dest == null)
                {
                    // ルートフォルダの参照ができなければだめぽ
                    return HarmonyCoreResult.Fatal;
                }

                // Runs after every source of this set, so all source files are already in the list
                // before deciding what to delete.
                updateResult(ref harmony_result, processSet_preprocess_destfolder(p
                    , setItem
                    , state
                    , directory_dest
                    , ""
                    , null
                ));
            }

            return harmony_result;
        }

        /// <summary>
        /// Walks the destination tree. Every folder or file not yet in the list is registered and
        /// marked for deletion: folders as Delete, files as DeleteConfirm when confirmdelete is on
        /// and as Delete otherwise. Entries that are already listed keep their task.
        /// </summary>
        private HarmonyCoreResult processSet_preprocess_destfolder(HarmonyCoreProcess p
            , SetItem setItem
            , HarmonyState state
            , DirectoryInfo di
            , string relative_path
            , FileListItem parentItem
        )
        {
            HarmonyCoreResult harmony_result = HarmonyCoreResult.Success;

            p.Core.CheckStop();
            if (p.Core.Abort)
            {
                return HarmonyCoreResult.Abort;
            }

            FileListKey wk_key;

            // フォルダ単位のキー生成
            string destFolder = p.destinationFolder + relative_path;
            // The folder id comes from folderList for this destination path. Together with a null
            // file name it gives the key for the folder's own item.
            uint wk_folder_id = p.folderList.GetId(destFolder);
            wk_key = p.fileList.GetKey(wk_folder_id, null);

            // 見つかったフォルダがリスト上にあるか検索
            FileListItem item = p.fileList.GetItem(wk_key);
            // A folder that is already listed, for example copied from a source, keeps its task. A
            // new one gets source id 0, meaning no source, and is marked for deletion.
            if (item == null)
            {
                // なかったので作る
                item = p.fileList.CreateItem(wk_key, parentItem, null, 0, p.setName, state);

                // 削除判定で作成
                item.task = FileListTask.Delete;
            }

            // サブフォルダの列挙の順番にファイルの処理
            IEnumerable<FileInfo> list_file;
            // Any enumeration error ends this folder quietly. What was registered so far stays in
            // the list.
            try
            {
                list_file = di.EnumerateFiles();
                if (list_file == null)
                {
                    // ファイルがない
                    return harmony_result;
                }
            }
            catch
            {
                // ディレクトリ参照がおかしい
                // 権限がないとかエラーとか
                // すでに削除されていたとか
                return harmony_result;
            }

            // Only files not yet registered are marked. Files that came from any source scan in
            // this run are never changed here.
            foreach (FileInfo file in list_file)
            {
                wk_key = p.fileList.GetKey(wk_folder_id, file.Name);
                FileListItem file_item = p.fileList.GetItem(wk_key);

                // The new file's parent is this folder's item.
                if (file_item == null)
                {
                    // なかったので作る
                    file_item = p.fileList.CreateItem(wk_key, item, file.Name, 0, p.setName, state);

                    // DeleteConfirm items wait for an answer in processSet2_request. Plain Delete
                    // items are removed without asking.
                    if (state.ConfirmDelete)
                    {
                        file_item.task = FileListTask.DeleteConfirm;
                    }
                    else
                    {
                        file_item.task = FileListTask.Delete;
                    }
                }
            }

            // 列挙の順番でサブフォルダの探索・再帰処理
            try
            {
                // Subfolders are handled in enumeration order, each with its path relative to the
                // destination root and this folder as parent. For example, a subfolder bin under
                // relative path app\ becomes app\bin\.
                IEnumerable<DirectoryInfo> list_subfolder = di.EnumerateDirectories();
                if (list_subfolder == null)
                {
                    return HarmonyCoreResult.Fatal;
                }

                foreach (DirectoryInfo subfolder in list_subfolder)
                {
                    // A Fatal or worse result from a subfolder stops the walk and is returned as
                    // is.
                    if (updateResult(ref harmony_result, processSet_preprocess_destfolder(p
                        , setItem
                        , state
                        , subfolder
                        , relative_path + subfolder.Name + "\\"
                        , item
                    )))
                    {
                        return harmony_result;
                    }
                }
            }
            catch
            {
                // ディレクトリ参照がおかしい
                // 権限がないとかエラーとか
                // すでに削除されていたとか
            }

            return harmony_result;
        }

        /// <summary>
        /// Walks one source folder and mirrors it into the file list under the destination root.
        /// Folders are marked Copy, and files get Copy when their time differs from the destination
        /// file's. A file already claimed by a different source gives a warning, and a file already
        /// claimed by the same source is skipped.
        /// </summary>
        private HarmonyCoreResult processSet_preprocess_sourcefolder(HarmonyCoreProcess p
            , SetItem setItem
            , HarmonyState state
            , DirectoryInfo di
            , string relative_path
            , FileListItem parentItem
        )
        {
            HarmonyCoreResult harmony_result = HarmonyCoreResult.Success;

            p.Core.CheckStop();
            if (p.Core.Abort)
            {
                return HarmonyCoreResult.Abort;
            }

            FileListKey wk_key;

            // フォルダ単位のキー生成
            uint wk_source_folder_id = p.folderList.GetId(di.FullName);
            // The destination folder is the destination root plus the same relative path. For
            // example, a source subfolder lib\ maps to destination + lib\.
            string destFolder = p.destinationFolder + relative_path;
            uint wk_folder_id = p.folderList.GetId(destFolder);
            wk_key = p.fileList.GetKey(wk_folder_id, null);

            // 見つかったフォルダがリスト上にあるか検索
            FileListItem item = p.fileList.GetItem(wk_key);
            // An existing folder item, for example from another source or a destination scan, is
            // reused, and the source id it already holds is kept.
            if (item == null)
            {
                // なかったので作る
                item = p.fileList.CreateItem(wk_key, parentItem, null, wk_source_folder_id, p.setName, state);
            }

            // フォルダ自身は必ずコピー
            item.task = FileListTask.Copy;

            // サブフォルダの列挙の順番にファイルの処理
            IEnumerable<FileInfo> list_file;
            // An enumeration error leaves the folder's files unregistered and returns quietly. The
            // folder item is still marked Copy.
            try
            {
                list_file = di.EnumerateFiles();
                if (list_file == null)
                {
                    // ファイルがない
                    return harmony_result;
                }
            }
            catch
            {
                // ディレクトリ参照がおかしい
                // 権限がないとかエラーとか
                // すでに削除されていたとか
                return harmony_result;
            }

            // Each source file is looked up by the destination folder id and its name. Two sources
            // that hold the same relative file therefore land on the same item.
            foreach (FileInfo file in list_file)
            {
                string dest_file = destFolder + file.Name;
                // The destination FileInfo is used both for the time comparison and for the
                // existence check before overwrite confirmation.
                FileInfo fi_dest = new System.IO.FileInfo(dest_file);

                wk_key = p.fileList.GetKey(wk_folder_id, file.Name);
                FileListItem file_item = p.fileList.GetItem(wk_key);

                // A new file gets no task here. Only the time check below can mark it for copying.
                if (file_item == null)
                {
                    // なかったので作る
                    file_item = p.fileList.CreateItem(wk_key, item, file.Name, wk_source_folder_id, p.setName, state);
                }
                else if (file_item.task == FileListTask.Delete
                    || file_item.task == FileListTask.DeleteConfirm)
                {
                    // ゴミ処理をされていたけどソースに存在した（ゴミ掃除で上書きした
                    // とりあえず上書き
                    file_item.Initialize(file.Name, wk_source_folder_id, p.setName, state);
                    // A file marked for deletion by an earlier sync set's destination scan is
                    // re-owned by this set. Its delete mark is cleared, and the time check below
                    // decides whether it is copied.
                    file_item.task = FileListTask.None;
                }
                else
                {
                    // すでにあった場合
                    // ソースフォルダIDとかわっている場合
                    // logに「ソースデザインが複数ある」というウォーニングを出す
                    // ※実際に動いてもあんまり意味がないため本体側でサポート
                    if (wk_source_folder_id == file_item.source_id)
                    {
                        // 同じソースが指定されている場合は無視すればよい
                        continue;
                    }

                    // The message is logged at Error level, but the result is only Warning, and
                    // the first source's claim is kept.
                    p.logset(HarmonyLogType.Error, "core.error.multiple.source", dest_file);
                    updateResult(ref harmony_result, HarmonyCoreResult.Warning);
                    continue;
                }

                // A copy is chosen when the destination is older or newer than the source, so only
                // equal times, as judged by IsEarlier and IsLater, leave the file alone.
                if (fi_dest.LastWriteTime.IsEarlier(file.LastWriteTime))
                {
                    // time-coherence. 違う場合は更新コピー
                    file_item.task = FileListTask.Copy;
                }
                else if (fi_dest.LastWriteTime.IsLater(file.LastWriteTime))
                {
                    // time-coherence. 違う場合は更新コピー
                    file_item.task = FileListTask.Copy;
                }

                // 上書き設定が有効でファイルが既存ならば
                if (file_item.task == FileListTask.Copy && state.ConfirmOverwrite && fi_dest.Exists)
                {
                    // With confirmoverwrite on, a copy that would replace an existing destination
                    // file waits for an answer. A copy into a missing file goes ahead at once.
                    file_item.task = FileListTask.CopyConfirm;
                }
            }

            // 列挙の順番でサブフォルダの探索・再帰処理
            IEnumerable<DirectoryInfo> list_subfolder = di.EnumerateDirectories();
            if (list_subfolder == null)
            {
                return HarmonyCoreResult.Fatal;
            }

            // Subfolders are walked with their relative path extended by their name and a
            // backslash, and with this folder as parent.
            foreach (DirectoryInfo subfolder in list_subfolder)
            {
                // Subfolder enumeration above sits outside any try block, unlike file enumeration.
                HarmonyCoreResult result = processSet_preprocess_sourcefolder(p
                    , setItem
                    , state
                    , subfolder
                    , relative_path + subfolder.Name + "\\"
                    , item
                );
                if (result == HarmonyCoreResult.Fatal)
                {
                    return harmony_result;
                }

                updateResult(ref harmony_result, result);
            }

            return harmony_result;
        }

        /// <summary>
        /// Registers an invalid set's source tree the way processSet_preprocess_sourcefolder does,
        /// but assigns no work. The folder and any new or re-owned files keep the None task, and no
        /// time check or duplicate-source warning is done. The purpose is only to keep these paths
        /// out of a later destination scan's delete marks.
        /// </summary>
        private HarmonyCoreResult processSet_preprocess_sourcefolder_invalid(HarmonyCoreProcess p
            , SetItem setItem
            , HarmonyState state
            , DirectoryInfo di
            , string relative_path
            , FileListItem parentItem
        )
        {
            // A stop request is honoured at each folder.
            p.Core.CheckStop();
            if (p.Core.Abort)
            {
                return HarmonyCoreResult.Abort;
            }

            FileListKey wk_key;
            HarmonyCoreResult harmony_result = HarmonyCoreResult.Success;

            // フォルダ単位のキー生成
            uint wk_source_folder_id = p.folderList.GetId(di.FullName);
            string destFolder = p.destinationFolder + relative_path;
            uint wk_folder_id = p.folderList.GetId(destFolder);
            wk_key = p.fileList.GetKey(wk_folder_id, null);

            // 見つかったフォルダがリスト上にあるか検索
            FileListItem item = p.fileList.GetItem(wk_key);
            // An existing folder item is reused. Its task is then forced to None below, even if a
            // valid set earlier marked it Copy.
            if (item == null)
            {
                // なかったので作る
                item = p.fileList.CreateItem(wk_key, parentItem, null, wk_source_folder_id, p.setName, state);
            }

            // フォルダ自身は何もしない
            item.task = FileListTask.None;

            // サブフォルダの列挙の順番にファイルの処理
            IEnumerable<FileInfo> list_file;
            try
            {
                list_file = di.EnumerateFiles();
                if (list_file == null)
                {
                    // ファイルがない
                    return harmony_result;
                }
            }
            catch
            {
                // ディレクトリ参照がおかしい
                // 権限がないとかエラーとか
                // すでに削除されていたとか
                return harmony_result;
            }

            // The destination FileInfo is built but not used on this path, since no time
            // comparison is made.
            foreach (FileInfo file in list_file)
            {
                string dest_file = destFolder + file.Name;
                FileInfo fi_dest = new System.IO.FileInfo(dest_file);

                wk_key = p.fileList.GetKey(wk_folder_id, file.Name);
                FileListItem file_item = p.fileList.GetItem(wk_key);

                // An item already listed with a task other than a delete keeps that task.
                if (file_item == null)
                {
                    // なかったので作る
                    file_item = p.fileList.CreateItem(wk_key, item, file.Name, wk_source_folder_id, p.setName, state);
                }
                else if (file_item.task == FileListTask.Delete
                    || file_item.task == FileListTask.DeleteConfirm)
                {
                    // ゴミ処理をされていたけどソースに存在した（ゴミ掃除で上書きした
                    // とりあえず上書き
                    file_item.Initialize(file.Name, wk_source_folder_id, p.setName, state);
                    // Clears a delete mark that an earlier sync set put on a file this invalid set
                    // owns.
                    file_item.task = FileListTask.None;
                }
            }

            // 列挙の順番でサブフォルダの探索・再帰処理
            IEnumerable<DirectoryInfo> list_subfolder = di.EnumerateDirectories();
            if (list_subfolder == null)
            {
                return HarmonyCoreResult.Fatal;
            }

            // A Fatal or worse result from a subfolder stops the walk.
            foreach (DirectoryInfo subfolder in list_subfolder)
            {
                if (updateResult(ref harmony_result, processSet_preprocess_sourcefolder_invalid(p
                    , setItem
                    , state
                    , subfolder
                    , relative_path + subfolder.Name + "\\"
                    , item
                )))
                {
                    return harmony_result;
                }
            }

            return harmony_result;
        }


        /// <summary>
        /// Rejects the set before scanning when its folders are unusable: no source, no
        /// destination, a missing source folder, or a source that kid.gl.CheckFolderDependency
        /// reports as dependent on the destination. For a valid set a missing destination is
        /// created here. Every failure is Fatal.
        /// </summary>
        private HarmonyCoreResult processSet_check(HarmonyCoreProcess p, SetItem setItem, HarmonyState state)
        {
            // An empty list means the set had no source element, since process clears the list at
            // the start of each set.
            if (p.sourceFolderList.Count == 0)
            {
                p.logset(HarmonyLogType.Error, setItem.Element, "core.error.empty.sourcefolder");
                return HarmonyCoreResult.Fatal;
            }

            // A null destination can come from a missing destination element or from one that
            // could not be resolved.
            if (p.destinationFolder == null || p.destinationFolder == "")
            {
                p.logset(HarmonyLogType.Error, setItem.Element, "core.error.empty.destinationfolder");
                return HarmonyCoreResult.Fatal;
            }

            // 抑止されているセットはフォルダがなくてもいい
            if (!setItem.InvalidFlag)
            {
                // URLの有無チェック
                DirectoryInfo di_dest = new DirectoryInfo(p.destinationFolder);
                // Only a valid set creates its destination, because only a valid set will copy
                // into it.
                if (!di_dest.Exists)
                {
                    // まずは作る
                    try
                    {
                        di_dest.Create();
                        p.logset(HarmonyLogType.Normal, "core.success.create.folder", p.destinationFolder);
                    }
                    catch
                    {
                        p.logset(HarmonyLogType.Error, "core.error.create.folder", p.destinationFolder);
                        return HarmonyCoreResult.Fatal;
                    }
                }
            }

            // Each source entry is checked on its own. A null entry comes from a source that could
            // not be resolved.
            foreach (string folder in p.sourceFolderList)
            {
                // 中でエラー判定する
                if (folder == null || folder == "")
                {
                    p.logset(HarmonyLogType.Error, setItem.Element, "core.error.empty.sourcefolder");
                    return HarmonyCoreResult.Fatal;
                }

                // URLの有無チェック
                System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(folder);
                if (!di.Exists)
                {
                    p.logset(HarmonyLogType.Error, setItem.Element, "core.error.no.sourcefolder", folder);
                    return HarmonyCoreResult.Fatal;
                }

                // 依存関係のチェック
                if (kid.gl.CheckFolderDependency(p.destinationFolder, folder))
                {
                    // Folders that kid.gl.CheckFolderDependency reports as dependent are rejected
                    // before any scan begins.
                    p.logset(HarmonyLogType.Error, setItem.Element, "core.error.dependent.folder");
                    return HarmonyCoreResult.Fatal;
                }
            }

            // Reaching here means every source folder exists and the destination exists or was
            // created, or the set is invalid and the destination was left alone.
            return HarmonyCoreResult.Success;
        }

        /// <summary>
        /// Turns a source or destination text into a full folder path ending in a backslash, or
        /// into null. Rooted paths are kept as given, and relative paths are allowed only when
        /// OptionAllowRelativePath is set.
        /// </summary>
        private void _setupFolder(HarmonyCoreProcess p, out string folder, string original)
        {
            folder = null;

            // A null input gives a null folder, which the callers store as it is.
            if (original == null)
            {
                return;
            }

            // フォルダ解決
            string wfolder;
            // Path.IsPathRooted accepts drive and UNC paths, and also paths starting with a single
            // backslash, which stay relative to the current drive.
            if (System.IO.Path.IsPathRooted(original))
            {
                // ユーザー指定のメモリ上から任意に開始されている場合はそれでOK
                wfolder = original;
            }
            else
            {
                // A relative path with the option off gives null. processSet_check then rejects
                // the set as having an empty folder.
                if (!p.OptionAllowRelativePath)
                {
                    // 相対指定に対して機能が許可されていないので何もしないでおしまい
                    return;
                }

                // 相対指定は、直前を参照している
                wfolder = p.BaseFolder + original;
            }

            // An empty result stays null. Otherwise a trailing backslash is added when missing, so
            // that callers can append a file name. For example, base C:\work\ and input out give
            // C:\work\out\.
            if (wfolder != null && wfolder.Length > 0)
            {
                // フォルダの末尾に "¥" が付いていなかったら、付加しておく
                if (wfolder.EndsWith("\\"))
                {
                    folder = wfolder;
                }
                else
                {
                    folder = wfolder + "\\";
                }
            }
        }
    }
}
