using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Diagnostics.Contracts;

namespace ZalleNo.Common
{
    /// <summary>
    /// A very simple logging wrapper around trace source.     
    /// This class is thread safe and the static members can be called by any thread.
    /// </summary>
    public static class Log
    {
        public const string DefaultLogFilename = "ZalleNo.log";
        /// <summary>
        /// Without daily rotation, the file is set aside once more than this many days pass since
        /// the last rotation.
        /// </summary>
        private const int NumberDaysToKeep = 5;

        private static string logFilename;
        private static bool autoFlush;
        private static bool isDebug;
        private static DateTime lastTruncation;

        /// <summary>
        /// Held while the file is rotated, so that two writers do not both swap the listener and
        /// the second does not move the fresh file over the one just set aside.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Runs once, on first use of Log, so logging works before any explicit Initialize call.
        /// </summary>
        static Log()
        {
            string logfile = LogFilePath(DefaultLogFilename);
            Initialize(logfile, false, false); // default to no AutoFlush and not isDebug
        }

        public static string LogFilePath(string logFile)
        {
            try
            {
                // Any missing key or config error leaves the bare file name, which resolves
                // against the current directory.
                string logPath = ConfigurationSettings.AppSettings["LogPath"];
                if (logPath != null && logPath.Length > 0)
                {
                    logFile = Path.Combine(logPath, logFile);
                }
            }
            catch
            {
            }
            return logFile;
        }

        public static bool RotateDaily { get; set; }

        private static bool Initialized { get; set; }

        private static TraceSource Source { get; set; }

        private static TextWriterTraceListener TraceListener { get; set; }

        /// <summary>
        /// Initializes the logger with the specified log file.
        /// </summary>
        /// <param name="logFile">The log file to log in to.</param>
        /// <param name="autoFlush">Whether to flush the log file on each write.</param>
        /// <param name="isDebug">Whether this is debug log.</param>
        public static void Initialize(string logFile, bool autoFlush, bool isDebug)
        {
            try
            {
                lastTruncation = DateTime.UtcNow;

                logFilename = logFile;
                Log.autoFlush = autoFlush;
                Log.isDebug = isDebug;

                // A listener from an earlier Initialize would keep its file open.
                if (TraceListener != null)
                {
                    TraceListener.Dispose();
                }

                // The trace source is named after the assembly that called Initialize. Without a
                // switch for it in the configuration it writes information, warnings and errors.
                Source = new TraceSource(Assembly.GetCallingAssembly().GetName().Name, SourceLevels.Information);
                TraceListener = new TextWriterTraceListener(logFilename);
                Source.Listeners.Add(TraceListener);

                if (isDebug)
                {
                    Source.Switch.Level = SourceLevels.All;
                }

                if (autoFlush)
                {
                    // Trace.AutoFlush is process-wide, not limited to this listener.
                    Trace.AutoFlush = true;
                }

                // Estimate how much days since last truncation by looking at the file modified time
                if (File.Exists(logFilename))
                {
                    // The last write time stands in for the last rotation. A file last written
                    // yesterday therefore rotates on today's first write.
                    lastTruncation = File.GetLastWriteTime(logFilename).ToUniversalTime();
                }

                Initialized = true;
            }
            catch (Exception ex)
            {
                if (ExceptionHandler.IsFatal(ex))
                {
                    throw;
                }

                // Ignore errors, Log class should not throw any exceptions since it is used for logging. So logging
                // should not impact main flow of the application.
                Initialized = false;
            }
        }

        public static void WriteError(string format, params object[] args)
        {
            // Before initialization, or after it failed, writes are dropped silently.
            if (!Initialized)
            {
                return;
            }
            TruncateIfNecessary();
            Source.TraceEvent(TraceEventType.Error, Thread.CurrentThread.ManagedThreadId, FormatMessage(format, args));
        }

        public static void WriteWarning(string format, params object[] args)
        {
            if (!Initialized)
            {
                return;
            }
            TruncateIfNecessary();
            Source.TraceEvent(TraceEventType.Warning, Thread.CurrentThread.ManagedThreadId, FormatMessage(format, args));
        }

        public static void WriteInformation(string format, params object[] args)
        {
            if (!Initialized)
            {
                return;
            }
            TruncateIfNecessary();
            Source.TraceEvent(TraceEventType.Information, Thread.CurrentThread.ManagedThreadId, FormatMessage(format, args));
        }

        public static void WriteDebug(string format, params object[] args)
        {
            if (!Initialized)
            {
                return;
            }
            TruncateIfNecessary();
            Source.TraceEvent(TraceEventType.Verbose, Thread.CurrentThread.ManagedThreadId, FormatMessage(format, args));
        }

        public static void WriteDebug(byte[] message)
        {
            if (!Initialized)
            {
                return;
            }
            TruncateIfNecessary();
            Source.TraceEvent(TraceEventType.Verbose, Thread.CurrentThread.ManagedThreadId, Encoding.UTF8.GetString(message));
        }

        private static string FormatMessage(string format, params object[] args)
        {
            string timestamp = DateTime.Now.ToString("u", CultureInfo.InvariantCulture) + " : ";
            // The timestamp becomes part of the format string. Braces in the caller's format must
            // still be escaped, while the args are left untouched.
            return string.Format(CultureInfo.InvariantCulture, timestamp + format, args);
        }

        private static void TruncateIfNecessary()
        {
            // Rotate the log file with a denominator of date if it is a Transmitter log and the last truncated
            // date is not the same as current date.
            lock (SyncRoot)
            {
                try
                {
                    // Days are compared by UTC date. Example: last rotation at 23:50 UTC and a write
                    // at 00:10 give Days = 1, and ZalleNo.log becomes ZalleNo.<yyyyMMdd>.hpl stamped
                    // with the earlier day.
                    if (RotateDaily && (DateTime.UtcNow.Date - lastTruncation.Date).Days > 0)
                    {
                        // Used to clear the current file lock on the trace listener
                        Source.Listeners.Remove(TraceListener);
                        TraceListener.Flush();
                        TraceListener.Dispose();
                        string logFilenameSuffix = lastTruncation.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                        string oldLogFile = Path.ChangeExtension(logFilename, logFilenameSuffix + ".hpl");
                        MoveLogFileIfPossible(oldLogFile);

                        // Recreate it
                        TraceListener = new TextWriterTraceListener(logFilename);
                        Source.Listeners.Add(TraceListener);

                        lastTruncation = DateTime.UtcNow;
                    }
                    else if ((DateTime.UtcNow - lastTruncation).TotalDays > NumberDaysToKeep)
                    {
                        // Used to clear the current file lock on the trace listener
                        Source.Listeners.Remove(TraceListener);
                        TraceListener.Flush();
                        TraceListener.Dispose();
                        string oldLogFile = Path.ChangeExtension(logFilename, ".old.log");
                        MoveLogFileIfPossible(oldLogFile);

                        // Recreate it
                        TraceListener = new TextWriterTraceListener(logFilename);
                        Source.Listeners.Add(TraceListener);

                        lastTruncation = DateTime.UtcNow;
                    }
                }
                catch (Exception ex)
                {
                    if (ExceptionHandler.IsFatal(ex))
                    {
                        throw;
                    }
                    // Reinitialize the log file to continue writing
                    Initialize(logFilename, autoFlush, isDebug);
                }
            }
        }

        private static void MoveLogFileIfPossible(string oldFilename)
        {
            try
            {
                // The delete comes first because File.Move fails when the target exists. If the
                // move fails, logging goes on into the reopened file.
                File.Delete(oldFilename);
                File.Move(logFilename, oldFilename);
            }
            catch (Exception ex)
            {
                if (ExceptionHandler.IsFatal(ex))
                {
                    throw;
                }
            }
        }
    }
}
