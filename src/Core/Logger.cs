/*
 * Appends timestamped lines to debug.log in the program data directory, swallowing any I/O error
 * so that logging never throws.
 */
using System;
using System.IO;

namespace LanviNia.Core
{
    internal static class Logger
    {
        private static readonly string LogPath = Path.Combine(GpToolHelper.ProgramDataDir, "debug.log");

        internal static void Log(string message)
        {
            try
            {
                // Ensured on every call; an existing directory is left unchanged.
                Directory.CreateDirectory(GpToolHelper.ProgramDataDir);
                string line = $"[{DateTime.Now:HH:mm:ss.fff}] {message}";
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
            catch { /* logging must never crash the app */ }
        }

        internal static void Log(string message, Exception ex)
        {
            // The stack trace follows on a new, indented line.
            Log(message + " — " + ex.GetType().Name + ": " + ex.Message + "\n  " + ex.StackTrace);
        }

        internal static void Clear()
        {
            try { File.Delete(LogPath); } catch { }
        }
    }
}
