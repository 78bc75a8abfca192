using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace kid.text {
    /// <summary>
    /// Localised string tables, one per culture. A table is read from an XML resource embedded in
    /// the program: &lt;c4&gt;&lt;item key="..."&gt;text&lt;/item&gt;...&lt;/c4&gt;. A lookup tries the
    /// current culture first, then the default culture. Reads may come from any thread.
    /// </summary>
    public class C4 {
        private object cs = new object();
        private Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();
        private string defaultCulture = "";
        private string culture = "";

        /// <summary>
        /// Adds the items of the embedded resource resourceName to the table of culture. With
        /// overwrite 0 a key already loaded keeps its text; otherwise the new text replaces it.
        /// Throws when the resource is missing or is not such XML.
        /// </summary>
        public void LoadAssembly(string culture, string resourceName, int overwrite) {
            XElement root;
            using (Stream stream = typeof(C4).Assembly.GetManifestResourceStream(resourceName)) {
                if (stream == null) { throw new FileNotFoundException(resourceName); }
                root = XElement.Load(stream);
            }
            lock (cs) {
                Dictionary<string, string> table;
                if (!tables.TryGetValue(culture, out table)) {
                    table = new Dictionary<string, string>();
                    tables.Add(culture, table);
                }
                foreach (XElement item in root.Elements("item")) {
                    string key = (string)item.Attribute("key");
                    if (key == null) { continue; }
                    if (overwrite != 0 || !table.ContainsKey(key)) {
                        table[key] = item.Value;
                    }
                }
            }
        }

        public void SetDefaultCulture(string culture) {
            lock (cs) { defaultCulture = culture ?? ""; }
        }

        public void SetCulture(string culture) {
            lock (cs) { this.culture = culture ?? ""; }
        }

        /// <summary>
        /// The current culture's name, or the default culture's when none is set; "" (the
        /// invariant culture) when neither is.
        /// </summary>
        public void GetCulture(out string culture) {
            lock (cs) { culture = (this.culture != "") ? this.culture : defaultCulture; }
        }

        /// <summary>
        /// Null when neither the current nor the default culture has the key.
        /// </summary>
        public string Get(string key) {
            lock (cs) {
                Dictionary<string, string> table;
                string text;
                if (tables.TryGetValue(culture, out table) && table.TryGetValue(key, out text)) { return text; }
                if (tables.TryGetValue(defaultCulture, out table) && table.TryGetValue(key, out text)) { return text; }
                return null;
            }
        }

        /// <summary>
        /// Never null: an unknown key gives the key itself, so it can still serve as a format.
        /// </summary>
        public string this[string key] {
            get { return Get(key) ?? key; }
        }
    }

    /// <summary>
    /// Console counterpart of C4; the program only keeps a reference to it (gl.c4c).
    /// </summary>
    public class C4Console {
    }
}
