using System.Text;

namespace kid.text {
    /// <summary>
    /// Kana helpers
    /// </summary>
    public static class Kana {
        /// <summary>
        /// Folds half-width katakana (U+FF61 to U+FF9F) into full-width, joining a following
        /// half-width voiced mark: "ｶﾞｷ" gives "ガキ". Every other character stays as it is.
        /// </summary>
        public static string FormatKana(string text) {
            StringBuilder sb = new StringBuilder(text.Length);
            int start = 0;
            while (start < text.Length) {
                int end = start;
                bool half = IsHalfWidthKana(text[start]);
                while (end < text.Length && IsHalfWidthKana(text[end]) == half) { end++; }
                string run = text.Substring(start, end - start);
                sb.Append(half ? run.Normalize(NormalizationForm.FormKC) : run);
                start = end;
            }
            return sb.ToString();
        }

        private static bool IsHalfWidthKana(char c) {
            return c >= '\uff61' && c <= '\uff9f';
        }
    }
}
