/*
 * Appends timestamped lines to a daily log file in a LOGS folder beside the executing assembly.
 * One lock serializes all writes around a single shared StreamWriter. The writer is reopened when
 * the date changes or after a caller has asked for it to be disposed.
 */
using System;
using System.IO;
using System.Reflection;

namespace Evmeria.AltatecWeb.Logging
{
    /// <summary>
    /// Writes log lines to LOGS beside the executing assembly, one file a day named yyyyMMdd.log
    /// </summary>
    public static class Logger
    {
        private static readonly object sync = new object();
        private static StreamWriter writer;

        public static void LogInfo(string source, string message, bool disposeAfterWriting)
        {
            Write("INFO", source, message, disposeAfterWriting);
        }

        public static void LogError(string source, string message, bool disposeAfterWriting)
        {
            Write("ERROR", source, message, disposeAfterWriting);
        }

        private static void Write(string level, string source, string message, bool disposeAfterWriting)
        {
            lock (sync)
            {
                // CodeBase is a file URI, so it goes through Uri.LocalPath to become a path before
                // its directory is taken.
                string logDir = Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), "LOGS");
                string path = Path.Combine(logDir, DateTime.Now.ToString("yyyyMMdd") + ".log");
                // The open file's name is compared with today's path. For the first write after
                // midnight they differ, so the old file is closed and the line goes to the new
                // day's file.
                if (writer != null && ((FileStream)writer.BaseStream).Name != path)
                {
                    writer.Dispose();
                    writer = null;
                }
                if (writer == null)
                {
                    Directory.CreateDirectory(logDir);
                    // Append mode keeps the day's earlier lines, and AutoFlush writes each line
                    // through at once.
                    writer = new StreamWriter(path, true) { AutoFlush = true };
                }
                writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2}: {3}", DateTime.Now, level, source, message);
                // Disposing releases the file handle, and the next call opens the file again.
                if (disposeAfterWriting)
                {
                    writer.Dispose();
                    writer = null;
                }
            }
        }
    }
}
