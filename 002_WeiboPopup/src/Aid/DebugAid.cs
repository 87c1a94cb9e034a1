/*
 * Writes timestamped lines to the debug output, and at startup logs the operating system version
 * through the same path.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace WeiboPopup.Aid
{
    static class DebugAid
    {
        /// <summary>
        ///     <para>将 object[] 类型拼演成 string 以输出</para>
        /// </summary>
        /// <param name="messages"></param>
        internal static void Log(params object[] messages)
        {
            string output = String.Empty;
            // Leading null arguments are skipped, and the remaining ones are joined into one
            // string with ToString.
            messages
                .SkipWhile(mes => mes == null)
                .ToList()
                .ForEach(mes => output += mes.ToString());
            // The prefix is a two-digit year, month and day, then a '>' separator, then 24-hour
            // hours, minutes and seconds.
            var str = $"▶ {DateTime.Now.ToString("yyMMdd>HHmmss")} | {output}";
            Debug.WriteLine(str);
        }

        internal static void StartUpInfomation()
        {
            Log(Environment.OSVersion);
        }
    }
}
