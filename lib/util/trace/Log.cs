/*
 * Builds the program's trace lines and writes each one in a single step. Log.Write decides whether
 * a line is written, stamps it with the time, the level and an optional ambit name, and sends it
 * to a file or stderr. Log, Log<T> and Footprint all write through it. Log<T> tags lines with the
 * name of an Ambit type. Footprint writes an entry line when it is created and an exit line when
 * it is disposed, so it is meant for a using block. Scope finds the calling method's name from the
 * stack.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using com.sap.nw.nwbc.util.trace.ambit;

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>
    /// Writes trace lines to the file named by NWBC_TRACE_FILE, or to stderr, for the lines at or
    /// below the level named by NWBC_TRACE_LEVEL (Off, Error, Warning, Info, Verbose; default Warning).
    /// </summary>
    public static class Log
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// The level is read once, when the type is first used; setting it afterwards changes the
        /// threshold for every later line.
        /// </summary>
        public static TraceLevel Level { get; set; } = ReadLevel();

        private static TraceLevel ReadLevel()
        {
            TraceLevel level;
            // The name is matched ignoring case, and a numeric string such as "4" also parses (to
            // Verbose); a missing or unknown value gives Warning.
            return Enum.TryParse(Environment.GetEnvironmentVariable("NWBC_TRACE_LEVEL"), true, out level) ? level : TraceLevel.Warning;
        }

        internal static void Write(TraceLevel level, string ambit, object[] parts)
        {
            // Higher TraceLevel values are more detailed: with Warning (2), lines at Error (1) and
            // Warning are written, and lines at Info (3) and Verbose (4) are dropped.
            if (level > Level)
            {
                return;
            }

            var line = new StringBuilder();
            // This gives, for example, "14:03:07.125 Warning [Verbose] text", where the level
            // appears by its enum name.
            line.Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append(' ').Append(level).Append(' ');
            if (ambit != null)
            {
                line.Append('[').Append(ambit).Append("] ");
            }
            // The parts are joined with no separator, so callers put their own spaces in them.
            foreach (object part in parts ?? new object[0])
            {
                line.Append(part);
            }

            // The lock keeps lines from several threads from interleaving. The variable is read on
            // every write, so changing it while the program runs redirects the following lines.
            lock (_lock)
            {
                string file = Environment.GetEnvironmentVariable("NWBC_TRACE_FILE");
                if (string.IsNullOrEmpty(file))
                {
                    Console.Error.WriteLine(line);
                }
                else
                {
                    File.AppendAllText(file, line + Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Debug writes at the same level as Verbose.
        /// </summary>
        public static void Debug(params object[] parts) { Write(TraceLevel.Verbose, null, parts); }
        public static void Verbose(params object[] parts) { Write(TraceLevel.Verbose, null, parts); }
        public static void Info(params object[] parts) { Write(TraceLevel.Info, null, parts); }
        public static void Warn(params object[] parts) { Write(TraceLevel.Warning, null, parts); }
        public static void Error(params object[] parts) { Write(TraceLevel.Error, null, parts); }
        /// <summary>
        /// The parts become one string, followed by the exception's full text, including its stack
        /// trace.
        /// </summary>
        public static void LogException(Exception exception, params object[] parts) { Write(TraceLevel.Error, null, new object[] { string.Concat(parts), ": ", exception }); }
    }

    /// <summary>
    /// The same trace, marked with the ambit T.
    /// </summary>
    public static class Log<T> where T : Ambit
    {
        public static void Debug(params object[] parts) { Log.Write(TraceLevel.Verbose, typeof(T).Name, parts); }
        public static void Verbose(params object[] parts) { Log.Write(TraceLevel.Verbose, typeof(T).Name, parts); }
        public static void Warn(params object[] parts) { Log.Write(TraceLevel.Warning, typeof(T).Name, parts); }
        public static void Error(params object[] parts) { Log.Write(TraceLevel.Error, typeof(T).Name, parts); }
        public static void LogException(Exception exception, params object[] parts) { Log.Write(TraceLevel.Error, typeof(T).Name, new object[] { string.Concat(parts), ": ", exception }); }
    }

    /// <summary>
    /// Traces the entry and exit of the calling method, and the result set on it.
    /// </summary>
    public class Footprint : IDisposable
    {
        private readonly string _ambit;
        private readonly string _method;
        private object _result;

        /// <summary>
        /// With frame 2, Scope.Current skips the internal constructor and this one, so the name is
        /// that of the method that creates the Footprint.
        /// </summary>
        public Footprint(string method = null, params object[] args) : this(null, method, args, 2) { }

        internal Footprint(string ambit, string method, object[] args, int frame)
        {
            _ambit = ambit;
            _method = method ?? Scope.Current(frame);
            // The entry line is written at once. The arguments are run together into one string.
            Log.Write(TraceLevel.Verbose, _ambit, new object[] { "> ", _method, " ", string.Concat(args ?? new object[0]) });
        }

        public void SetResult(object result)
        {
            _result = result;
        }

        public void Dispose()
        {
            // The exit line shows the result only when SetResult was given a non-null value;
            // disposing twice writes the line twice.
            Log.Write(TraceLevel.Verbose, _ambit, new object[] { "< ", _method, _result != null ? " = " + _result : "" });
        }
    }

    public class Footprint<T> : Footprint where T : Ambit
    {
        public Footprint(string method = null, params object[] args) : base(typeof(T).Name, method, args, 2) { }
    }

    public static class Scope
    {
        /// <summary>
        /// The name of the method the given number of frames above the caller.
        /// </summary>
        public static string Current(int framesUp)
        {
            // One more frame is skipped for Current itself. A frame above the top of the stack has
            // no method, which gives "?".
            var method = new StackFrame(framesUp + 1).GetMethod();
            return method == null ? "?" : method.DeclaringType?.Name + "." + method.Name;
        }
    }
}

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>
    /// The trace levels as the configuration stores them.
    /// </summary>
    public enum NwbcTraceLevelID
    {
        Verbose,
    }
}
