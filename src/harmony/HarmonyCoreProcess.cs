/*
 * Holds the inputs a caller supplies for one harmony run, the callbacks that carry results back,
 * and the working state shared during the run. It also offers helpers that turn a message name
 * into text and pass it to Log. Every helper calls Log with HarmonyName, a set name or null, the
 * log type, a fixed 0, a source line number or -1, and the text. Named messages are read from
 * kid.gl.c4 by key and, when an argument is given, filled in with string.Format. The set-level
 * result helpers also raise a set's stored result in setList on errors, so setList must be
 * assigned before they run with a set name.
 */
namespace harmony
{
    using System.Collections.Generic;
    using System.Xml.Linq;
    using System;
    using System.Diagnostics;
    using System.Security.Cryptography;
    using System.Xml;

    public class HarmonyCoreProcess
    {
        // from DotNetTool
        public string Xml;
        public string HarmonyName;
        public List<string> SetName;
        public kid.TaskCore Core;
        // to DotNetTool
        public Action<string, string, HarmonyLogType, int, int, string> Log;
        public Action<string, string, HarmonyCoreResult> Report;
        public Action<HarmonyStatus> Status;
        public Action<FolderList, ConfirmationList> Confirm;
        // optional
        public Func<string, string, bool> AskOverwrite = null;

        // to HarmonyCore
        public List<string> sourceFolderList = new List<string>();
        public bool OptionAllowRelativePath = true;
        // work
        public string BaseFolder;
        public XElement root;
        public SetList setList;
        public bool autoFlag;
        public string setName;
        public string destinationFolder;
        public ECDsaCng ecdsaKey;
        public FileVersionInfo versionInfo;
        public FileList fileList;
        public FolderList folderList;
        public ConfirmationList confirmationList;

        /// <summary>
        /// Logs at harmony level, with no set name and no line number, using the text stored under
        /// c4name.
        /// </summary>
        public void log(HarmonyLogType logType, string c4name)
        {
            Log(HarmonyName, null, logType, 0, -1, kid.gl.c4[c4name]);
        }

        public void log(HarmonyLogType logType, string c4name, object arg0)
        {
            Log(HarmonyName, null, logType, 0, -1, string.Format(kid.gl.c4[c4name], arg0));
        }

        public void log(HarmonyLogType logType, XElement element, string c4name)
        {
            var info = (IXmlLineInfo)element;
            if (info != null)
            {
                Log(HarmonyName, null, logType, 0, info.LineNumber, kid.gl.c4[c4name]);
            }
            else
            {
                Log(HarmonyName, null, logType, 0, -1, kid.gl.c4[c4name]);
            }
        }

        public void log(HarmonyLogType logType, XElement element, string c4name, object arg0)
        {
            var info = (IXmlLineInfo)element;
            if (info != null)
            {
                Log(HarmonyName, null, logType, 0, info.LineNumber, string.Format(kid.gl.c4[c4name], arg0));
            }
            else
            {
                Log(HarmonyName, null, logType, 0, -1, string.Format(kid.gl.c4[c4name], arg0));
            }
        }

        public void lograw(HarmonyLogType logType, string text)
        {
            Log(HarmonyName, null, logType, 0, -1, text);
        }

        public void lograw(HarmonyLogType logType, string text, object arg0)
        {
            Log(HarmonyName, null, logType, 0, -1, string.Format(text, arg0));
        }

        /// <summary>
        /// Works like log but tags the entry with the current setName field.
        /// </summary>
        public void logset(HarmonyLogType logType, string c4name)
        {
            Log(HarmonyName, setName, logType, 0, -1, kid.gl.c4[c4name]);
        }

        public void logset(HarmonyLogType logType, string c4name, object arg0)
        {
            Log(HarmonyName, setName, logType, 0, -1, string.Format(kid.gl.c4[c4name], arg0));
        }

        public void logset(HarmonyLogType logType, XElement element, string c4name)
        {
            var info = (IXmlLineInfo)element;
            if (info != null)
            {
                Log(HarmonyName, setName, logType, 0, info.LineNumber, kid.gl.c4[c4name]);
            }
            else
            {
                Log(HarmonyName, setName, logType, 0, -1, kid.gl.c4[c4name]);
            }
        }

        public void logset(HarmonyLogType logType, XElement element, string c4name, object arg0)
        {
            var info = (IXmlLineInfo)element;
            if (info != null)
            {
                Log(HarmonyName, setName, logType, 0, info.LineNumber, string.Format(kid.gl.c4[c4name], arg0));
            }
            else
            {
                Log(HarmonyName, setName, logType, 0, -1, string.Format(kid.gl.c4[c4name], arg0));
            }
        }

        /// <summary>
        /// Uses the setName parameter, which hides the field, so callers can report against any
        /// set. For Error or Fatal, the set's stored Result is only ever raised, by the enum's
        /// numeric order, and never lowered. An unknown set name is skipped without error. Error
        /// and Fatal are logged as Error, and every other result as Normal.
        /// </summary>
        public void lograwset2(string setName, HarmonyCoreResult result, string text)
        {
            if (setName != null)
            {
                if ((result == HarmonyCoreResult.Error) || (result == HarmonyCoreResult.Fatal))
                {
                    if (setList.TryGetValue(setName, out var setItem))
                    {
                        if (setItem.Result < result)
                        {
                            setItem.Result = result;
                        }
                    }
                }
            }

            var logType = HarmonyLogType.Normal;
            if ((result == HarmonyCoreResult.Error) || (result == HarmonyCoreResult.Fatal))
            {
                logType = HarmonyLogType.Error;
            }

            Log(HarmonyName, setName, logType, 0, -1, text);
        }

        public void logset2(string setName, HarmonyCoreResult result, string c4name)
        {
            // Looks up the message text by key and hands it to lograwset2, which tracks the result
            // and logs the text.
            lograwset2(setName, result, kid.gl.c4[c4name]);
        }

        public void logset2(string setName, HarmonyCoreResult result, string c4name, object arg0)
        {
            lograwset2(setName, result, string.Format(kid.gl.c4[c4name], arg0));
        }
    }
}
