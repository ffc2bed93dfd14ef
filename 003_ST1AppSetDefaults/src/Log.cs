/*
 * Appends timestamped lines to one fixed log file; the constructor creates the folder first, so
 * each later append has a directory to write into.
 */
using System;
using System.IO;

namespace ST1AppSetDefaults
{
    public class Log
    {
        private const string LOG_FOLDER = "c:\\Program Files\\DorneBex";
        private const string LOG_FILE = "\\SetDefaults.log";

        public Log()
        {
            Directory.CreateDirectory(LOG_FOLDER);
        }

        public void LogMessage(string msg)
        {
            File.AppendAllText(LOG_FOLDER + LOG_FILE, DateTime.Now.ToString() + " - " + msg + System.Environment.NewLine);
        }
    }
}
