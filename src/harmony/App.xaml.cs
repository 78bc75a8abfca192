/*
 * Runs the app as a single instance and sets up its state. Main tries a named mutex without
 * waiting; a second process instead wakes the running instance's main window and returns. Startup
 * picks a base folder, configures file logging and loads the localized string resources. It also
 * reads the protobuf settings from harmony.data, falling back to defaults. The engine is built on
 * the first Activated event. Exit writes the settings and engine data back before the compressed
 * data file is saved.
 */
using GalaSoft.MvvmLight.Threading;
using kid;
using kid.serial;
using kid.wpf;
using NLog;
using NLog.Config;
using NLog.Targets;
using ProtoBuf;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;

namespace harmony
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set in Application_Startup and read by InitializeNLog and Application_Activated, so
        /// Startup has to run before either.
        /// </summary>
        private string logFolder;
        /// <summary>
        /// Static so Main can release it in its finally after Run returns, which keeps the mutex
        /// held for the whole life of the app.
        /// </summary>
        private static Mutex appMutex;

        [STAThread]
        public static void Main()
        {
            // Not initially owned; WaitOne with a zero timeout claims it without blocking, and
            // false means another process already holds it.
            appMutex = new Mutex(false, "harmony.by.oblera");
            if (appMutex.WaitOne(0, false) == false)
            {
                // This process never owned the mutex, so it is only closed and never released,
                // since ReleaseMutex on an unowned mutex throws.
                appMutex.Close();
                appMutex = null;
                var process = gl.GetPreviousProcess();
                if (process != null)
                {
                    kid.native.Methods.WakeupWindow(process.MainWindowHandle);
                }
                return;
            }

            try
            {
                var app = new App();
                app.InitializeComponent();
                app.Run();
            }
            finally
            {
                appMutex.ReleaseMutex();
                appMutex.Close();
            }
        }

        /// <summary>
        /// Main is a static member of App, so this runs before Main and gl is initialized even in a
        /// second instance that returns early.
        /// </summary>
        static App()
        {
            DispatcherHelper.Initialize();
            gl.Initialize();
        }

        /// <summary>
        /// Only loggers named "gl" at Debug or above are routed to the file target, and the new
        /// configuration replaces any earlier one.
        /// </summary>
        private void InitializeNLog()
        {
            gl.InitializeNLog();
            var config = new LoggingConfiguration();
            var fileTarget = new FileTarget();
            fileTarget.Name = "harmony.log";
            fileTarget.FileName = Path.Combine(logFolder, "harmony.log");
            fileTarget.Encoding = Encoding.UTF8;
            fileTarget.DeleteOldFileOnStartup = false;
            // 1048576 bytes is 1 MiB; past that the file is archived and at most two archives are
            // kept.
            fileTarget.ArchiveAboveSize = 1048576;
            fileTarget.MaxArchiveFiles = 2;
            fileTarget.Layout = @"[${date:format=MM/dd HH\:mm\:ss}]  ${message}";
            config.AddTarget(fileTarget);

            var rule = new LoggingRule("gl", LogLevel.Debug, fileTarget);
            config.LoggingRules.Add(rule);

            LogManager.Configuration = config;
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // A writable working directory is used directly as the base folder; otherwise data
            // goes under the user's local application data.
            if (gl.FolderIsWritable(System.IO.Directory.GetCurrentDirectory()))
            {
                gl.basefolder = System.IO.Directory.GetCurrentDirectory();
            }
            else
            {
                gl.basefolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "oblera\\harmony");
            }

            // ログフォルダを確認する
            logFolder = Path.Combine(gl.basefolder, "log");

            // NLog初期化
            InitializeNLog();

            // C4を初期化する
            gl.c4 = new kid.text.C4();
            // Each culture gets its own resource files; "ja" is the fallback culture set right
            // after.
            gl.c4.LoadAssembly("ja", "Resources.license.xml", 0);
            gl.c4.LoadAssembly("ja", "Resources.strings-ja.xml", 0);
            gl.c4.LoadAssembly("ja", "Resources.core-ja.xml", 0);
            gl.c4.LoadAssembly("en", "Resources.strings-en.xml", 0);
            gl.c4.LoadAssembly("en", "Resources.core-en.xml", 0);
            gl.c4.SetDefaultCulture("ja");

            // 設定ファイル
            gl.settings.load_error_flag = 1;
            // The flag is set to 1 first and only a fully successful deserialization replaces
            // gl.settings with an object whose flag is 0; any exception from Load, Get or
            // Deserialize is swallowed and leaves the flag at 1.
            gl.stream = new IdStream(Path.Combine(gl.basefolder, "harmony.data"));
            try
            {
                gl.stream.Load(null);
                var ms = gl.stream.Get("settings");
                if (ms != null)
                {
                    gl.settings = Serializer.Deserialize<app_settings>(ms);
                    gl.settings.load_error_flag = 0;
                }
            }
            catch
            {
            }

            // 設定の読み込みに失敗したか確認
            if (gl.settings.load_error_flag == 1)
            {
                // A failed or missing settings load forces last_runmode to 1.
                gl.settings.last_runmode = 1;
            }

            // カルチャ
            if (gl.settings.culture == null || gl.settings.culture == "")
            {
                gl.settings.culture = "ja";
            }
            gl.c4.SetCulture(gl.settings.culture);

            // アップデート設定
            if (gl.settings.updateinterval == 0)
            {
                // An interval of 0 is read as never set, so automatic checks are switched on with
                // a 7-day interval.
                gl.settings.updateauto = true;
                gl.settings.updateinterval = 7;
            }
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            gl.Trace.Invoke("exit");
            // Called before gl.settings is serialized, so the engine's settings step precedes the
            // write into the stream.
            gl.he.SaveSettings();
            using (var ms = new MemoryStream())
            {
                Serializer.Serialize<app_settings>(ms, gl.settings);
                // Stored under "settings", the same key Application_Startup reads back.
                gl.stream.Set("settings", ms);
            }
            gl.he.Save();
            // The saver writes the files and the items' data on a worker task; it must finish
            // before harmony.data is written and the process ends.
            gl.he.Wait();
            try
            {
                // A write failure is only logged, so exit carries on.
                gl.stream.SaveCompression(null);
            }
            catch (Exception ex)
            {
                gl.Error("harmony.data save error: " + ex.Message);
            }
        }

        private void Application_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            gl.Trace.Invoke("session ending.");
            gl.SessionEnding = true;
        }

        private void Application_Activated(object sender, EventArgs e)
        {
            // Activated fires on every activation; the flag makes the engine start only once,
            // after Startup has set basefolder and logFolder.
            if (gl.AppInitialized == false)
            {
                gl.AppInitialized = true;
                // A struct local declared without new, so every field must be assigned before it
                // is passed or the compiler rejects it.
                HarmonyEngineParam param;
                param.BaseFolder = gl.basefolder;
                param.HarmonyFolder = System.IO.Path.Combine(gl.basefolder, "harmony");
                param.LogFolder = logFolder;
                gl.he.Initialize(param);
                // The saved license is applied before Load, and the message lets open views
                // refresh their license display.
                gl.he.SetLicense(gl.settings.first_name, gl.settings.last_name, gl.settings.license_code);
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(HarmonyEngineId.LicenseUpdated);
                gl.he.Load();
                gl.he.Log("log.start");
                gl.he.Start();
            }
        }
    }
}
