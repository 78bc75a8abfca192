using System;
using System.Text;
using GalaSoft.MvvmLight.Messaging;

using harmony;

namespace kid.text {
    /// <summary>
    /// tool: text helpers
    /// </summary>
    public static partial class tool {
        /// <summary>
        /// A byte count for people: 1023 gives "1023 B", 1536 gives "1.5 KB", up to TB.
        /// </summary>
        public static string SizeToString(long size) {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = size;
            int unit = 0;
            while (Math.Abs(value) >= 1024 && unit < units.Length - 1) {
                value /= 1024;
                unit++;
            }
            if (unit == 0) { return size.ToString() + " " + units[0]; }
            return value.ToString("0.#") + " " + units[unit];
        }

        /// <summary>
        /// Removes white space at both ends; string.Trim counts full-width spaces (U+3000) as white
        /// space too. Null stays null.
        /// </summary>
        public static string TrimWhiteSpace(string text) {
            return text?.Trim();
        }

        /// <summary>
        /// Two lower-case hex digits a byte: {0x0f, 0xa0} gives "0fa0".
        /// </summary>
        public static string ByteToHex(byte[] data) {
            StringBuilder sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data) {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The inverse of ByteToHex, either case. Throws on null, an odd length or a non-hex digit.
        /// </summary>
        public static byte[] HexToByte(string hex) {
            if (hex == null) { throw new ArgumentNullException(); }
            if (hex.Length % 2 != 0) { throw new FormatException(); }
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++) {
                data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return data;
        }

        /// <summary>
        /// For folder paths typed or pasted by hand: removes spaces and double quotes at both ends,
        /// then trailing backslashes. "\"C:\data\\\" " gives "C:\data". Null stays null.
        /// </summary>
        public static string TrimDoubleQuotesAndSpaceAndBackslash(string path) {
            return path?.Trim(' ', '"').TrimEnd('\\');
        }

        /// <summary>
        /// Call after C4.SetCulture: the views that set c4 text themselves (the window titles, the
        /// licence texts and the Status columns of both lists) redo it on LicenseUpdated.
        /// </summary>
        public static void C4Update() {
            Messenger.Default.Send<HarmonyEngineId>(HarmonyEngineId.LicenseUpdated);
        }
    }
}
