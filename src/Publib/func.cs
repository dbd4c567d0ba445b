/*
 * Static helpers for strings and time: cutting text between or after markers, taking a file
 * extension from a URL, converting between Unix seconds and DateTime, and turning HTML into plain
 * text. The member API client uses ToUnixTime for its request timestamp. Each method works only on
 * its arguments and keeps no state.
 */
using System;

namespace Publib
{
    public class func
    {

        public func()
        {
        }

        /// <summary>
        /// Returns the text between the first sstart and the first send after it, or "" if either
        /// is missing. For example, getmid("a[b]c[d]", "[", "]") gives "b".
        /// </summary>
        public static string getmid(string ssource, string sstart, string send)
        {
            string ss = ""; if (ssource.IndexOf(sstart) >= 0)
            {
                if (ssource.IndexOf(send, ssource.IndexOf(sstart) + sstart.Length) >= 0)
                {
                    ss = ssource.Substring(ssource.IndexOf(sstart) + sstart.Length, ssource.IndexOf(send, ssource.IndexOf(sstart) + sstart.Length) - ssource.IndexOf(sstart) - sstart.Length);
                }
            }
            return ss;
        }

        /// <summary>
        /// Returns everything after the first sstart, or "" when sstart is absent. For example,
        /// getafter("k=v=w", "=") gives "v=w".
        /// </summary>
        public static string getafter(string ssource, string sstart)
        {
            string ss = ""; if (ssource.IndexOf(sstart) >= 0)
            {
                ss = ssource.Substring(ssource.IndexOf(sstart) + sstart.Length, ssource.Length - ssource.IndexOf(sstart) - sstart.Length);
            }
            return ss;
        }

        public static string getfileext(string surl)
        {
            string[] a;
            a = surl.Split('?');
            surl = a[0];
            a = surl.Split('.');
            string sss = "";
            if (a.Length > 1)
            {
                sss = a[a.Length - 1];
            }
            return sss;
        }

        ///从Unix时间转为C#的DateTime格式
        public static DateTime FromUnixTime(string timeStamp)
        {
            DateTime dt1970 = new DateTime(1970, 1, 1);
            // Appending seven zeros multiplies the seconds by 10,000,000, giving 100-nanosecond
            // ticks, so "60" becomes 600000000 ticks, one minute. Non-numeric input throws
            // FormatException.
            long lTime = long.Parse(timeStamp + "0000000");
            TimeSpan toNow = new TimeSpan(lTime);
            // The sum from the epoch is treated as UTC and shifted to the machine's local time
            // zone.
            return TimeZone.CurrentTimeZone.ToLocalTime(dt1970.Add(toNow));
        }

        public static int ToUnixTime(DateTime time)
        {
            DateTime dt1970 = new DateTime(1970, 1, 1);
            // Converts the time to UTC before subtracting the epoch. The int cast drops fractional
            // seconds, so half a day plus 0.9 s after the epoch gives 43200.
            return (int)(TimeZone.CurrentTimeZone.ToUniversalTime(time) - dt1970).TotalSeconds;
        }
        ///<summary>
        ///去掉Html标记
        ///</summary>
        ///<param name="html">html文本</param>
        ///<returns>html文本</returns>
        public static string RemoveHTML(string html)
        {
            // Removes each CR or LF together with the whitespace run after it, and does so before
            // br and p tags become line breaks, so the inserted breaks survive. A newline with no
            // whitespace after it stays.
            html = System.Text.RegularExpressions.Regex.Replace(html, @"([\r\n])[\s]+", "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            html = System.Text.RegularExpressions.Regex.Replace(html, @"<br[^>]*>", "\r\n",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            html = System.Text.RegularExpressions.Regex.Replace(html, @"<p[^>]*>", "\r\n",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            html = System.Text.RegularExpressions.Regex.Replace(html, @"</p>", "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Script blocks are removed before the generic tag rule so that their contents go too.
            // Without RegexOptions.Singleline the dot stops at a newline, so only a script whose
            // tags and body share one line is matched.
            html = System.Text.RegularExpressions.Regex.Replace(html, @"<script[^>]*?>.*?</script>", "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Removes every remaining tag, meaning any text from "<" up to the next ">".
            html = System.Text.RegularExpressions.Regex.Replace(html, @"<(.[^>]*)>", "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            html = System.Text.RegularExpressions.Regex.Replace(html, @"-->", "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // An unclosed comment opener is removed up to the end of its line.
            html = System.Text.RegularExpressions.Regex.Replace(html, @"<!--.*", "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            html = System.Text.RegularExpressions.Regex.Replace(html, @"&(quot|#34);", "\"",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            html = System.Text.RegularExpressions.Regex.Replace(html, @"&(amp|#38);", "&",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            html = System.Text.RegularExpressions.Regex.Replace(html, @"&(lt|#60);", "<",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            html = System.Text.RegularExpressions.Regex.Replace(html, @"&(gt|#62);", ">",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            html = System.Text.RegularExpressions.Regex.Replace(html, @"&(nbsp|#160);", " ",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            html = System.Text.RegularExpressions.Regex.Replace(html, @"&(iexcl|#161);", "\xa1",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            html = System.Text.RegularExpressions.Regex.Replace(html, @"&(cent|#162);", "\xa2",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            html = System.Text.RegularExpressions.Regex.Replace(html, @"&(pound|#163);", "\xa3",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            html = System.Text.RegularExpressions.Regex.Replace(html, @"&(copy|#169);", "\xa9",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Numeric entities not decoded above are deleted, so "&#8212;" becomes empty.
            html = System.Text.RegularExpressions.Regex.Replace(html, @"&#(\d+);", "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            html = System.Text.RegularExpressions.Regex.Replace(html, @"<img[^>]*>;", "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            return html;
        }

    }
}
