/*
 * Process-wide static state and helpers: the UI dispatcher, paths, settings and shared engine
 * objects, plus file-system utilities, a duplicate-process lookup and logging setup. The logging
 * delegates start as no-ops, so code may call them before any setup. One of the InitializeNLog
 * methods then points them at an NLog logger. Because each of these returns early once logger is
 * set, only the first call decides the target. The folder helpers split Windows paths on
 * backslashes.
 */
using System;
using System.Threading;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Collections.Concurrent;
using System.Diagnostics;

using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

using kid.serial;

using harmony;

namespace kid {

    /// <summary>
    /// Global
    /// </summary>
    public static class gl {
        /// <summary>
        /// Read during type initialization, so this is the dispatcher of whichever thread first
        /// touches gl.
        /// </summary>
        public static Dispatcher ui { get; private set; } = Dispatcher.CurrentDispatcher;

        public static string   basefolder;
        public static IdStream stream;
        public static FileVersionInfo version;
        public static app_settings settings;
        public static app_skin skin ;

        public static void Initialize() {

        }

        /// <summary>
        /// Returns another running process with the same name whose main module is the same
        /// executable file, compared case-insensitively, or null if there is none. The current
        /// process is skipped by Id.
        /// </summary>
        public static Process GetPreviousProcess() {
            Process item = Process.GetCurrentProcess();
            Process[] PreProcess = Process.GetProcessesByName(item.ProcessName);

            foreach (Process pro in PreProcess) {
                if (pro.Id == item.Id) { continue; }
                if (string.Compare(pro.MainModule.FileName, item.MainModule.FileName, true) == 0) {
                    return pro;
                }
            }
            return null;
        }

        public static bool FolderIsWritable(string folderPath) {
            // https://social.msdn.microsoft.com/Forums/vstudio/en-US/e5533d79-c0db-4af3-a6d4-0e4e6d30a0c3/c-how-to-determine-if-a-folder-is-write-protected?forum=csharpgeneral

            System.Security.AccessControl.AuthorizationRuleCollection rules;
            System.Security.Principal.WindowsIdentity identity;
            // Any failure reading the access rules or the identity counts as not writable.
            try {
                rules = System.IO.Directory.GetAccessControl(folderPath)
                    .GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));
                identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            } catch {
                return false;
            }
            bool isAllow = false;
            var id = identity.User.Value;

            foreach (System.Security.AccessControl.FileSystemAccessRule rule in rules) {
                // Only rules for the current user's SID or for one of its groups are considered.
                if (rule.IdentityReference.ToString() == id || identity.Groups.Contains(rule.IdentityReference)) {
                    if ((rule.FileSystemRights.HasFlag(System.Security.AccessControl.FileSystemRights.Write)
                       || rule.FileSystemRights.HasFlag(System.Security.AccessControl.FileSystemRights.WriteAttributes)
                       || rule.FileSystemRights.HasFlag(System.Security.AccessControl.FileSystemRights.WriteData)
                       || rule.FileSystemRights.HasFlag(System.Security.AccessControl.FileSystemRights.AppendData)
                       || rule.FileSystemRights.HasFlag(System.Security.AccessControl.FileSystemRights.WriteData))) {
                        // A deny rule carrying any write-related right ends the check at once,
                        // even if an earlier rule already allowed writing.
                        if (rule.AccessControlType == System.Security.AccessControl.AccessControlType.Deny) return false;
                    }

                    // An allow counts only when a single rule grants all the write rights
                    // together; separate partial allows do not add up.
                    if (rule.FileSystemRights.HasFlag(System.Security.AccessControl.FileSystemRights.Write)
                       && rule.FileSystemRights.HasFlag(System.Security.AccessControl.FileSystemRights.WriteAttributes)
                       && rule.FileSystemRights.HasFlag(System.Security.AccessControl.FileSystemRights.WriteData)
                       && rule.FileSystemRights.HasFlag(System.Security.AccessControl.FileSystemRights.AppendData)
                       && rule.FileSystemRights.HasFlag(System.Security.AccessControl.FileSystemRights.WriteData)
                       && rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow) {
                        isAllow = true;
                    }
                }
            }
            return isAllow;
        }


        /// <summary>
        /// Creates the parent folder of a file path, taken as everything before the last backslash.
        /// A path with no backslash does nothing, and creation errors are swallowed.
        /// </summary>
        public static void ResolveFile(string file_path) {
            int lastId = file_path.LastIndexOf('\\');
            if (lastId < 0) return;
            try { // resolve folder
                System.IO.DirectoryInfo di = new DirectoryInfo(file_path.Substring(0, lastId));
                if (!di.Exists) {
                    di.Create();
                }
            } catch {
            }
        }
        
        /// <summary>
        /// Creates the folder and any missing parents if it is absent; errors are swallowed.
        /// </summary>
        public static void ResolveFolder(string folder_path) {
            try {
                System.IO.DirectoryInfo di = new DirectoryInfo(folder_path);
                if (!di.Exists) {
                    di.Create();
                }
            } catch {
            }
        }

        /// <summary>
        /// True when either folder equals or contains the other, ignoring case and one trailing
        /// backslash. Whole path segments are compared, so "c:\data" and "c:\data2" give false.
        /// Both null checks come before any string work.
        /// </summary>
        public static bool CheckFolderDependency(string folder, string folder2) {
            // 包含関係があるか否かを調べる

            if (folder == null || folder2 == null) {
                throw new ArgumentNullException();
            }
            string targetString;
            // Only one trailing backslash is removed, so a path of just "\" becomes empty and
            // gives false.
            if (folder.EndsWith("\\")) {
                targetString = folder.Substring(0, folder.Length - 1).ToLower();
            }else {
                targetString = folder.ToLower();
            }
            if (targetString == "") return false;

            string targetString2;
            if (folder2.EndsWith("\\")) {
                targetString2 = folder2.Substring(0, folder2.Length - 1).ToLower();
            } else {
                targetString2 = folder2.ToLower();
            }
            if (targetString2 == "") return false;

            // Both directions are tried, so the order of the arguments does not matter.
            if (checkFolderDependency(targetString, targetString2)) {
                return true;
            }
            if (checkFolderDependency(targetString2, targetString)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when target2 is target or a folder under it. It expects lower-case input with no
        /// trailing backslash, as prepared by CheckFolderDependency.
        /// </summary>
        public static bool checkFolderDependency(string target, string target2) {
            // A longer target cannot be a prefix, so this exits before any string comparison.
            if (target.Length > target2.Length) return false;
            if (target2 == target) return true;
            // The appended backslash makes "c:\data\sub" match "c:\data" while "c:\database" does
            // not.
            if (target2.StartsWith(target + "\\")) return true;
            return false;
        }

        public static string GetFolderName(string path) {
            // path に対応するフォルダを返す．
            // フォルダならそのままpathを返し，
            // ファイルなら親フォルダのpathを返す．
            // path に「\」が含まれない場合は空文字列．
            if (Directory.Exists(path)) {
                return path;
            } else {
                // A path that is not an existing folder is cut at its last backslash without
                // checking that a file exists, so "c:\a\b.txt" gives "c:\a".
                int lastId = path.LastIndexOf('\\');
                if (lastId < 0) return "";

                return path.Substring(0, lastId);
            }
        }

        public static bool IsEmptyText(Stream stream) {
            // Stream が 空かどうかを見る
            byte[] buffer = new byte[4];
            // The position is reset before and after reading, so the stream must be seekable and
            // is returned at its start.
            stream.Position = 0;
            int size = stream.Read(buffer, 0, 4);
            stream.Position = 0;

            // The stream counts as empty when it has no bytes or when the bytes read are only a
            // Unicode byte-order mark: two bytes for UTF-16, three for UTF-8, four for UTF-32.
            // size is at most 4, and bytes beyond the first four are not read.
            if (size == 0) { return true; }
            if (size == 2) {
                if (buffer[0] == 0xfe && buffer[1] == 0xff) { return true; }
                if (buffer[0] == 0xff && buffer[1] == 0xfe) { return true; }
            } else if (size == 3) {
                if (buffer[0] == 0xef && buffer[1] == 0xbb && buffer[2] == 0xbf) { return true; }
            } else if (size == 4) {
                if (buffer[0] == 0x00 && buffer[1] == 0x00 && buffer[2] == 0xfe && buffer[3] == 0xff) { return true; }
                if (buffer[0] == 0xff && buffer[1] == 0xfe && buffer[2] == 0x00 && buffer[3] == 0x00) { return true; }
            }

            return false;
        }

        public static bool AppInitialized = false;

        public static bool Loop = true;

        public static int LoopMillisecond = 200;

        public static bool SessionEnding = false;

        #region Logging

        /// <summary>
        /// The no-op defaults let any code log before setup without null checks.
        /// </summary>
        public static Action<string> Fatal = (x) => { };
        public static Action<string> Error = (x) => { };
        public static Action<string> Warn  = (x) => { };
        public static Action<string> Info  = (x) => { };
        public static Action<string> Debug = (x) => { };
        public static Action<string> Trace = (x) => { };

        public static Logger logger = null;

        /// <summary>
        /// Only Fatal, Error, Warn and Info are rebound here; Debug and Trace stay no-ops.
        /// </summary>
        public static void InitializeNLog() {
            // ログを消費する関数を用意する．
            if (logger != null) { return; }
            logger = LogManager.GetLogger("gl");
            Fatal = (x) => {
                logger.Fatal(x);
            };
            Error = (x) => {
                logger.Error(x);
            };
            Warn  = (x) => {
                logger.Warn(x);
            };
            Info  = (x) => {
                logger.Info(x);
            };
        }

        public static void InitializeNLog_Console() {

            if (logger != null) { return; }
            InitializeNLog();

            LoggingConfiguration config = new LoggingConfiguration();

            var ctarget = new ColoredConsoleTarget();
            config.AddTarget("console", ctarget);
            ctarget.Layout = @"[${time} ${level}]  ${message}";

            var cruleInfo = new LoggingRule("*", LogLevel.Trace, ctarget);
            config.LoggingRules.Add(cruleInfo);

            // Replaces any existing NLog configuration with a single console target that takes
            // every level from Trace up.
            NLog.LogManager.Configuration = config;
        }

        public static void InitializeNLog_File(string file = null) {
            if (logger != null) { return; }
            InitializeNLog();

            LoggingConfiguration config = new LoggingConfiguration();

            var ctarget = new FileTarget();
            ctarget.FileName = file ?? "log.txt";
            // Each start deletes the previous log file, so only the current run's log is kept.
            ctarget.DeleteOldFileOnStartup = true;
            config.AddTarget("logfile", ctarget);

            ctarget.Layout = @"[${longdate} ${level}]  ${message}";

            var cruleInfo = new LoggingRule("*", LogLevel.Trace, ctarget);
            config.LoggingRules.Add(cruleInfo);

            NLog.LogManager.Configuration = config;
        }



        #endregion Logging


        public static text.C4  c4 = null;
        public static text.C4Console c4c = null;

        /// <summary>
        /// Created at type initialization, so the first use of gl also constructs this engine.
        /// </summary>
        public static harmony.HarmonyEngine he = new harmony.HarmonyEngine();
    }
}
