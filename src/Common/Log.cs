/*
 * Each call writes one line to standard error: local time to the millisecond, the level, then the
 * message. Debug lines are written as well, since there is no level filter. The Format variants
 * run string.Format first, so a bad format string throws before anything is written.
 */
using System;

namespace Mars.Common.Logging
{
    /// <summary>
    /// Writes one line a call on the standard error stream: time, level, message.
    /// </summary>
    public static class Log
    {
        public static void Debug(string msg)
        {
            Write("DEBUG", msg);
        }

        public static void Info(string msg)
        {
            Write("INFO", msg);
        }

        public static void Error(string msg)
        {
            Write("ERROR", msg);
        }

        public static void DebugFormat(string format, params object[] args)
        {
            Debug(string.Format(format, args));
        }

        public static void InfoFormat(string format, params object[] args)
        {
            Info(string.Format(format, args));
        }

        static void Write(string level, string msg)
        {
            Console.Error.WriteLine("{0:HH:mm:ss.fff} {1} {2}", DateTime.Now, level, msg);
        }
    }
}
