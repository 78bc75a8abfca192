/*
 * Checks for and installs newer versions on a background task. Start runs the loop on a pool task,
 * which sleeps on an auto-reset event until the next check is due or ManualUpdate wakes it. A
 * check downloads a version XML, compares it with the running version and downloads the installer.
 * It verifies the installer's signature with the license key, saves it under the update folder,
 * asks the user through a messenger dialog, then launches it and sends Exit2. Loop, _manualUpdate
 * and _event are shared between caller threads and the worker. Stop clears Loop, signals the event
 * and blocks until the worker ends.
 */
using GalaSoft.MvvmLight.Messaging;
using kid;
using kid.text;
using kid.wpf;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace harmony
{
    public class HarmonyUpdater
    {
        private enum UpdateStep
        {
            Started,
            Failed,
            Stopped,
            Rejected,
        }

        private HarmonyEngine he;
        private Task task;
        /// <summary>
        /// Created signaled, so the first WaitOne after Start returns at once and a due check can
        /// run immediately.
        /// </summary>
        private AutoResetEvent _event = new AutoResetEvent(true);
        /// <summary>
        /// Milliseconds between polls of a running download, which bounds how long Stop waits
        /// during one.
        /// </summary>
        private int _waitInterval = 200;
        private bool Loop;
        private bool _manualUpdate;
        /// <summary>
        /// Written by processAsk: 0 when the user chose OK, 1 otherwise.
        /// </summary>
        private int result = -1;

        public HarmonyUpdater(HarmonyEngine he)
        {
            this.he = he;
        }

        private void process()
        {
            // Holds the previous check time so a check interrupted by Stop can be undone.
            DateTime oldupdatetime = new DateTime();

            while (true)
            {
                string c4name = null;
                // Wakes every five minutes (300000 ms), or sooner when Stop or ManualUpdate sets
                // the event. A Stop whose signal the Reset below cleared does not wait.
                if (gl.Loop && Loop)
                    _event.WaitOne(300000);
                if (gl.Loop == false || Loop == false) {
                    break;
                }
                DateTime curnow = DateTime.UtcNow;
                // Example: last check on day 10 with a 7-day interval skips checks on days 11 to
                // 16 and checks again from day 17. A manual request bypasses this test and presets
                // c4name to the error message so failures are reported.
                if (_manualUpdate == false) {
                    // Skips an automatic check while automatic checks are off, or while now lies
                    // inside the window from the last check time to that time plus updateinterval
                    // days; a last check time in the future also lets a check through.
                    if (gl.settings.updateauto == false || (gl.settings.updatetime < curnow && curnow < gl.settings.updatetime.AddDays(gl.settings.updateinterval)))
                    {
                        continue;
                    }
                }
                else {
                    c4name = "settings.update.update.error";
                }

                _manualUpdate = false;
                he.LogDebug("updater");
                UpdateStep step;
                using (WebClient webClient = new WebClient())
                {
                    oldupdatetime = gl.settings.updatetime;
                    // The time is recorded before the attempt, so a failed or rejected check still
                    // counts; only Stopped restores it.
                    gl.settings.updatetime = curnow;
                    step = runUpdate(webClient, ref c4name);
                }
                if (step == UpdateStep.Stopped)
                {
                    gl.settings.updatetime = oldupdatetime;
                    break;
                }
                // A signature mismatch ends the loop, so no further checks run until Start is
                // called again.
                if (step == UpdateStep.Rejected)
                {
                    // ダウンロードデータに不正アリ、処理終了
                    break;
                }
                if (step == UpdateStep.Started)
                {
                    continue;
                }

                // c4name is non-null only for a manual check, unless the user cancelled in
                // processAsk; automatic failures show nothing.
                if (c4name != null)
                {
                    var dp = new DialogosParam
                    {
                        C4Name = c4name,
                        Button = MessageBoxButton.OK,
                        Image = MessageBoxImage.Information
                        ,
                    };
                    Messenger.Default.Send(dp);
                }
                // Clears any signal set while this check ran, so a ManualUpdate issued mid-check
                // is dropped.
                _event.Reset();
                _manualUpdate = false;
            }
        }

        private UpdateStep runUpdate(WebClient webClient, ref string c4name)
        {
            Task<string> xmlTask = webClient.DownloadStringTaskAsync("https://oblera.example/data/harmony.latest.xml");
            // Wait with a timeout rethrows a faulted or cancelled download as an exception, which
            // the catch turns into Failed.
            try
            {
                // 終了可能なように時間指定つき
                while (!xmlTask.Wait(_waitInterval))
                {
                    if (gl.Loop == false || Loop == false)
                    {
                        return UpdateStep.Stopped;
                    }
                }
            }
            catch
            {
                return UpdateStep.Failed;
            }
            if (xmlTask.Result == null)
            {
                return UpdateStep.Failed;
            }

            int major, minor;
            byte[] sign;
            if (parseXML(xmlTask.Result, out major, out minor, out sign) == false)
            {
                return UpdateStep.Failed;
            }
            bool updateflag = false;
            // Example: running 1.4 updates to 1.5 or 2.0 but not 1.4 or 1.3; a larger minor under
            // a smaller major, such as 0.9, is ignored.
            if (gl.version.FileMajorPart < major)
            {
                updateflag = true;
            }
            else if (gl.version.FileMajorPart == major && gl.version.FileMinorPart < minor)
            {
                updateflag = true;
            }
            if (updateflag == false)
            {
                if (c4name != null)
                {
                    // Only a manual check has c4name set, so it now reports that no update exists
                    // instead of an error.
                    c4name = "settings.update.noupdate";
                }
                return UpdateStep.Failed;
            }

            string msisource = getMsiName(false, major, minor);
            Task<byte[]> msiTask = webClient.DownloadDataTaskAsync(msisource);
            try
            {
                // 終了可能なように時間指定つき
                while (!msiTask.Wait(_waitInterval))
                {
                    if (gl.Loop == false || Loop == false)
                    {
                        return UpdateStep.Stopped;
                    }
                }
            }
            catch
            {
                return UpdateStep.Failed;
            }
            if (msiTask.Result == null)
            {
                return UpdateStep.Failed;
            }

            // The installer bytes are checked together with the version numbers, so a file renamed
            // to another version fails too.
            if (verifyData(msiTask.Result, major, minor, sign) == false)
            {
                return UpdateStep.Rejected;
            }

            string msifile = getMsiName(true, major, minor);
            try
            {
                gl.ResolveFile(msifile);
                // FileMode.Create overwrites an installer already saved for the same version.
                using (var fs = new System.IO.FileStream(msifile, System.IO.FileMode.Create))
                {
                    fs.Write(msiTask.Result, 0, msiTask.Result.Length);
                    fs.Flush();
                }
            }
            catch
            {
                return UpdateStep.Failed;
            }

            // Blocks this worker thread until whoever handles the dialog message completes its
            // task.
            processAsk(out result);
            if (result != 0)
            {
                c4name = null;
                // 更新しない
                return UpdateStep.Failed;
            }

            try
            {
                // Opens the saved .msi through its shell file association.
                System.Diagnostics.Process.Start(msifile);
            }
            catch
            {
                return UpdateStep.Failed;
            }
            Messenger.Default.Send<MessageId>(MessageId.Exit2);
            return UpdateStep.Started;
        }

        private string getMsiName(bool local, int major, int minor)
        {
            string msifile = "harmony." + major.ToString() + "." +  minor.ToString() + ".msi";
            if (local)
            {
                return System.IO.Path.Combine(he.Param.BaseFolder, "update", msifile);
            }
            return "https://oblera.example/data/" + msifile;
        }

        /// <summary>
        /// The dialog is shown by whoever receives the DialogosParam message; reading Task.Result
        /// waits for that receiver to set the button, and only OK gives 0.
        /// </summary>
        private void processAsk(out int result)
        {
            var dp = new DialogosParam
            {
                C4Name = "settings.update.dialog",
                Button = MessageBoxButton.OKCancel,
                Image = MessageBoxImage.Exclamation,
                TCS = new TaskCompletionSource<MessageBoxResult>()
            };
            Messenger.Default.Send(dp);
            if (dp.TCS.Task.Result == MessageBoxResult.OK)
            {
                result = 0;
                return;
            }
            result = 1;
        }

        /// <summary>
        /// Rebuilds the signed message as the UTF-8 bytes of "harmony", major and minor as 4-byte
        /// little-endian integers, then the raw installer bytes, and checks sign against it; any
        /// exception counts as a mismatch.
        /// </summary>
        private bool verifyData(byte[] data, int major, int minor, byte[] sign)
        {
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            using (System.IO.BinaryWriter wr = new System.IO.BinaryWriter(stream))
            {
                wr.Write(System.Text.Encoding.UTF8.GetBytes("harmony"));
                wr.Write(major);
                wr.Write(minor);
                wr.Write(data);
                stream.Position = 0;
                try
                {
                    if (he.License.HarmonyKey.VerifyData(stream.ToArray(), sign) == false)
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        // XMLをパースする
        private bool parseXML(string xml, out int major, out int minor, out byte[] sign)
        {
            // Every out parameter gets a value first, so each return path leaves them assigned.
            major = 0;
            minor = 0;
            sign = null;
            try
            {
                // Expects a root element with child name equal to "harmony", version with major
                // and minor children, and sign; a missing element or malformed XML returns false.
                var elem = System.Xml.Linq.XElement.Parse(xml);
                var elemName = elem.Element("name");
                if (elemName == null)
                {
                    return false;
                }
                if (elemName.Value.Trim() != "harmony")
                {
                    return false;
                }
                var elemVersion = elem.Element("version");
                if (elemVersion == null)
                {
                    return false;
                }
                var elemMajor = elemVersion.Element("major");
                if (elemMajor == null)
                {
                    return false;
                }
                // TryParse's result is not checked, so a non-numeric value leaves 0 without
                // failing the parse.
                Int32.TryParse(elemMajor.Value.Trim(), out major);
                var elemMinor = elemVersion.Element("minor");
                if (elemMinor == null)
                {
                    return false;
                }
                Int32.TryParse(elemMinor.Value.Trim(), out minor);

                // 署名取得
                var elemSign = elem.Element("sign");
                if (elemSign == null)
                {
                    return false;
                }
                sign = Trans64.StringToByte(elemSign.Value.Trim());
            }
            catch
            {
                return false;
            }
            return true;
        }

        // 開始
        public void Start()
        {
            // A second Start while the task exists does nothing; Loop is set before the task runs
            // so the loop does not exit at once.
            if (task == null)
            {
                Loop = true;
                task = Task.Run(() => process());
            }
        }

        // 終了処理
        public void Stop()
        {
            // Loop is cleared before the event is set so the woken worker sees it and leaves;
            // task.Wait blocks the caller until it has.
            Loop = false;
            if (task != null)
            {
                _event.Set();
                task.Wait();
                task = null;
            }
        }

        public void ManualUpdate()
        {
            // Ignored before Start or after Stop; the flag is set before the signal so the woken
            // loop sees it.
            if (task != null)
            {
                _manualUpdate = true;
                _event.Set();
            }
        }
    }
}
