using System;

namespace Solution.Cmd.Helper
{
    /// <summary>
    /// Writes logs into a file
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// An empty or null path turns logging off.
        /// </summary>
        private readonly string LogFilePath = string.Empty;
        private const string Format = "{0} : {1}{2}";

        /// <summary>
        /// Creates an instance of Logger and initialize the log file path to write
        /// </summary>
        /// <param name="logFilePath">log file path to write</param>
        public Logger(string logFilePath)
        {
            // The path is echoed to the console even when it is empty.
            Console.WriteLine("Log path : {0}", logFilePath);
            this.LogFilePath = logFilePath;
        }

        #region Write

        /// <summary>
        /// Write a message into the log file
        /// </summary>
        /// <param name="message">message to log</param>
        public void Write(string message)
        {
            if (string.IsNullOrEmpty(this.LogFilePath))
                return;

            // Each call opens, appends and closes the file, so each line is on disk at once.
            // DateTime.Now uses local time and the current culture's format.
            System.IO.File.AppendAllText(this.LogFilePath, string.Format(Format, DateTime.Now, message, System.Environment.NewLine));
        }

        #endregion Write
    }
}
