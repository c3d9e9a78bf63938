/*
 * Gathers log lines from anywhere in the program into one static queue that a display reads from.
 * info, warn and err each put a level word in front of the message and pass it to log. log adds a
 * local-time header in front and enqueues an Entry that holds the level and the final text.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace SensorEvaluation.Common
{
    public class Logger
    {
        // messages logged to the message logger are put int this queue for display
        public static ConcurrentQueue<Entry> loggedEntries = new ConcurrentQueue<Entry>();

        public enum Type { Debg, Info, Warn, Err };

        public class Entry
        {
            /// <summary>
            /// The level is kept apart from msg, whose text already carries the time header and the
            /// level word.
            /// </summary>
            public Type msgType;
            public string msg;
        }


        public static void debg(string msg, [CallerMemberName] string member = "",
            [CallerFilePath] string src = "", [CallerLineNumber] int line = -1)
        {
        }

        public static void info(string msg, [CallerMemberName] string member = "",
            [CallerFilePath] string src = "", [CallerLineNumber] int line = -1)
        {
            log(Type.Info, "INFO " + msg, member, src, line);
        }

        public static void warn(string msg, [CallerMemberName] string member = "",
            [CallerFilePath] string src = "", [CallerLineNumber] int line = -1)
        {
            log(Type.Warn, "WARN " + msg, member, src, line);
        }

        public static void err(string msg, [CallerMemberName] string member = "",
            [CallerFilePath] string src = "", [CallerLineNumber] int line = -1)
        {
            log(Type.Err, "ERROR " + msg, member, src, line);
        }

        static void log(Type type, string msg, [CallerMemberName] string member = "",
            [CallerFilePath] string src = "", [CallerLineNumber] int line = -1)
        {

            DateTime now = DateTime.UtcNow;
            // The header is local time written as hours:minutes:seconds.milliseconds, then
            // day.month.year, and ends in a space so it sits directly before the level word.
            string logHeader = now.ToLocalTime().ToString("HH:mm:ss.fff dd.MM.yyyy ");

            string entryMsg = logHeader + msg;

            // append the message to the queue for display by the message logger
            loggedEntries.Enqueue(new Entry() { msgType = type, msg = entryMsg });
        }
    }
}
