/*
 * Appends timestamped text to one file per category and day. LogError(Exception) passes the
 * exception's full ToString text, stack trace included, to the string overload under Error. That
 * overload builds the line first, then inside one static lock creates the Log folder when it is
 * missing and appends the line.
 */
using System;
using System.IO;

namespace IL.Common
{
    public enum LogCatagories
    {
        Database,
        Error
    }

    /// <summary>
    /// Appends each entry to Log/{category}_{date}.log under the program's folder.
    /// </summary>
    public static class LogHelper
    {
        private static readonly object FileLock = new object();

        public static void LogError(Exception ex)
        {
            LogError(ex.ToString(), LogCatagories.Error);
        }

        public static void LogError(string message, LogCatagories category)
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "Log");
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine;
            lock (FileLock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, category + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log"), line);
            }
        }
    }
}
