using System;
using System.IO;

namespace LANRITOR.Setup
{
    /// <summary>
    /// The setup log. Each call appends one line with the time and the level to LanritorSetupLogFile.
    /// </summary>
    public static class SetupLog
    {
        public static string LanritorSetupLogFile { get; set; }

        public static string GetLanritorSetupLogFileDir()
        {
            return Path.GetTempPath();
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Fatal(string message)
        {
            Write("FATAL", message);
        }

        private static void Write(string level, string message)
        {
            File.AppendAllText(LanritorSetupLogFile, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}", DateTime.Now, level, message, Environment.NewLine));
        }
    }
}
