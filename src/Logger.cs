using System;
using System.IO;

namespace vPilot_PrineZa
{
    /// <summary>
    /// Writes vPilot-PrineZa.log beside the plugin's own DLL, which is vPilot's Plugins folder. ApiClient
    /// logs from thread-pool threads, so every write holds the lock.
    /// </summary>
    internal static class Logger
    {
        private static readonly string logPath = Path.Combine(Path.GetDirectoryName(typeof(Logger).Assembly.Location), "vPilot-PrineZa.log");
        private static readonly object writeLock = new object();

        public static void Clear()
        {
            lock (writeLock)
            {
                File.WriteAllText(logPath, "");
            }
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Error(string message, Exception ex)
        {
            Write("ERROR", $"{message}: {ex}");
        }

        private static void Write(string level, string message)
        {
            lock (writeLock)
            {
                File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
            }
        }
    }
}
