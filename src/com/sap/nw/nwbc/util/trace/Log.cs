/*
 * Queues each entry, stamped with the time and its level, on a blocking collection that one
 * background thread drains to standard error, so callers never wait for the write. A pending
 * counter rises before each entry is queued and falls after it is written, which lets
 * WaitUntilLoggerIsIdle tell when everything logged so far is out. Log<TAmbit> prefixes each entry
 * with the bracketed name of its type argument and forwards to Log.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>
    /// Writes log entries, one line each, to standard error on a background thread.
    /// </summary>
    public static class Log
    {
        static readonly BlockingCollection<string> _entries = new BlockingCollection<string>();
        static int _pending;

        static Log()
        {
            new Thread(() =>
            {
                foreach (string entry in _entries.GetConsumingEnumerable())
                {
                    Console.Error.WriteLine(entry);
                    Interlocked.Decrement(ref _pending);
                }
            })
            { IsBackground = true, Name = "Logger" }.Start();
        }

        internal static void Write(string level, string text)
        {
            // Counted before the entry is queued, so the counter cannot read zero while an entry
            // waits unwritten.
            Interlocked.Increment(ref _pending);
            _entries.Add($"{DateTime.Now:HH:mm:ss.fff} {level} {text}");
        }

        public static void LogException(Exception ex, string text)
        {
            Write("Error", text + ": " + ex);
        }

        /// <summary>
        /// Waits at most the given milliseconds until every entry logged so far is written.
        /// </summary>
        public static void WaitUntilLoggerIsIdle(int milliseconds)
        {
            // Returns after the timeout even if entries remain.
            SpinWait.SpinUntil(() => Volatile.Read(ref _pending) == 0, milliseconds);
        }
    }

    public static class Log<TAmbit>
    {
        /// <summary>
        /// Computed once per type argument; for Ambits.Browser it is "[Browser] ".
        /// </summary>
        static readonly string Ambit = "[" + typeof(TAmbit).Name + "] ";

        public static void LogException(Exception ex, string text) => Log.LogException(ex, Ambit + text);

        public static void Error(string text) => Log.Write("Error", Ambit + text);

        public static void Warn(string text) => Log.Write("Warn", Ambit + text);

        public static void Verbose(string text) => Log.Write("Verbose", Ambit + text);
    }
}
