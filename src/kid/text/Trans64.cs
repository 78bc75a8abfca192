using System;

namespace kid.text {
    /// <summary>
    /// Base64url (RFC 4648 §5) without padding: '-' and '_' in place of '+' and '/', and no '='.
    /// </summary>
    public static class Trans64 {
        public static string ByteToString(byte[] data) {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Throws FormatException on a character outside the alphabet or an impossible length.
        /// </summary>
        public static byte[] StringToByte(string text) {
            string s = text.Replace('-', '+').Replace('_', '/');
            if (text.IndexOfAny(new[] { '+', '/', '=' }) >= 0) { throw new FormatException(); }
            switch (s.Length % 4) {
                case 1: throw new FormatException();
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }
    }
}
