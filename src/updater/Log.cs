/*
 * Writes update progress lines to last_update.log in a folder set once by Init, which also deletes
 * the previous run's log.
 */
using System;
using System.IO;

namespace Updater
{
    public static class Log
    {
        private static string logPath;
        private static object sync = new object();

        public static void Init(string path)
        {
            logPath = Path.Combine(path, "last_update.log");
            if (File.Exists(logPath)) File.Delete(logPath);
        }

        public static void Write(string text)
        {
            if(String.IsNullOrEmpty(logPath))
                throw new ArgumentException("Invalid log path.");

            // The lock keeps appends from the worker, rollback and UI threads from interleaving.
            lock(sync)
                File.AppendAllText(logPath, text + "\r\n");
        }
    }
}
