using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;

namespace harmony
{
    /// <summary>
    /// HarmonyCore のパラメータ
    /// </summary>
    public class HarmonyCoreParam
    {
        public string BaseFolder;
        public Action<string> DeleteFile;
        public Action<string> DeleteFolder;
    }

    /// <summary>
    /// The settings of one set, gathered from its state nodes (task, option, source, destination).
    /// The defaults are those of a new TaskData.
    /// </summary>
    public class HarmonyState
    {
        public HarmonyTaskType TaskType;
        public string Task;
        public string Option;
        public string Option2;
        public string SourceFolder;
        public string DestinationFolder;
        public bool ConfirmOverwrite = false;
        public bool ConfirmDelete = true;
    }

    /// <summary>
    /// One set of a harmony while it is processed.
    /// </summary>
    public class SetItem
    {
        public XElement Element;
        public HarmonyTaskType TaskType;
        public HarmonyCoreResult Result = HarmonyCoreResult.None;
        /// <summary>
        /// The result has been reported.
        /// </summary>
        public bool ReportFlag;
        /// <summary>
        /// The set is not to be processed in this run.
        /// </summary>
        public bool InvalidFlag;

        public SetItem(XElement element)
        {
            Element = element;
        }
    }

    /// <summary>
    /// The sets of a harmony by name, enumerated in document order.
    /// </summary>
    public class SetList : IEnumerable<KeyValuePair<string, SetItem>>
    {
        private Dictionary<string, SetItem> dictionary = new Dictionary<string, SetItem>();
        private List<KeyValuePair<string, SetItem>> list = new List<KeyValuePair<string, SetItem>>();

        /// <summary>
        /// False, and nothing added, when the name is already there.
        /// </summary>
        public bool Add(string name, XElement element)
        {
            if (dictionary.ContainsKey(name))
            {
                return false;
            }
            var item = new SetItem(element);
            dictionary.Add(name, item);
            list.Add(new KeyValuePair<string, SetItem>(name, item));
            return true;
        }

        public bool TryGetValue(string name, out SetItem item)
        {
            return dictionary.TryGetValue(name, out item);
        }

        public void Clear()
        {
            dictionary.Clear();
            list.Clear();
        }

        public void InvalidateAll()
        {
            foreach (var pair in list)
            {
                pair.Value.InvalidFlag = true;
            }
        }

        public IEnumerator<KeyValuePair<string, SetItem>> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// What the engine is doing now, for the status line.
    /// </summary>
    public class HarmonyStatus
    {
        public HarmonyStatusType Type;
        public string HarmonyName;
        public string TaskName;
        public string FileName;

        public HarmonyStatus(HarmonyStatusType type, string harmonyName)
            : this(type, harmonyName, null, null)
        {
        }

        public HarmonyStatus(HarmonyStatusType type, string harmonyName, string taskName)
            : this(type, harmonyName, taskName, null)
        {
        }

        public HarmonyStatus(HarmonyStatusType type, string harmonyName, string taskName, string fileName)
        {
            Type = type;
            HarmonyName = harmonyName;
            TaskName = taskName;
            FileName = fileName;
        }
    }
}
