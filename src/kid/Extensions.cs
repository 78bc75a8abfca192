using System;

namespace kid {
    /// <summary>
    /// extensions
    /// </summary>
    internal static class Extensions {

        /// <summary>
        /// string を bool に変換します．
        /// 独自の変換なので，一般的な変換とは一致しません．
        /// まず，"true" または "1"のみをtrueに，"false" または "0" のみをfalseに変換し，
        /// 変換出来なかった場合に例外を投げます．
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static bool ToBoolean(this string text) {
            // trueとfalseしか受け付けず，例外も無理矢理に投げる．

            string t = (text ?? "").Trim().ToLower();

            // Input is trimmed and lower-cased first, so " TRUE " gives true. A null input becomes
            // "" and ends in FormatException.
            if (t == "true" || t == "1") { return true; }

            if (t == "false" || t == "0") { return false; }

            throw new FormatException();
        }

        /// <summary>
        /// Keeps at most max characters: "abcdef".Limit(3) gives "abc". A null input stays null,
        /// and max ≤ 0 gives "".
        /// </summary>
        public static string Limit(this string text, int max) {
            if (text == null) { return null; }
            if (max <= 0) { return ""; }

            if (text.Length <= max) {
                return text;
            } else {
                return text.Substring(0, max);
            }
        }

        /// <summary>
        /// time1 が time2 よりも早い時間を表す場合に true
        /// </summary>
        /// <param name="time1"></param>
        /// <param name="time2"></param>
        /// <returns></returns>
        public static bool IsEarlier(this DateTime time1, DateTime time2) {
            // 30,000,000 ticks of 100 ns is 3 seconds. Times within 3 s of each other count as
            // neither earlier nor later. Ticks are compared raw, ignoring DateTimeKind.
            if (time1.Ticks < time2.Ticks - 30000000L) {
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// time1 が time2 よりも遅い時間を表す場合に true
        /// </summary>
        /// <param name="time1"></param>
        /// <param name="time2"></param>
        /// <returns></returns>
        public static bool IsLater(this DateTime time1, DateTime time2) {
            // The same 3-second margin as IsEarlier: 12:00:04 is later than 12:00:00, but 12:00:03
            // is not.
            if (time1.Ticks > time2.Ticks + 30000000L) {
                return true;
            } else {
                return false;
            }
        }
    }
}
