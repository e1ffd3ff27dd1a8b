using System;
using System.IO;

namespace LandaRia
{
    /// <summary>
    /// The program's log: timestamped lines appended to LogFilePath. The log is active while a
    /// file is set.
    /// </summary>
    public class SPILog
    {
        private readonly object m_Lock = new object();
        private string m_LastMsg;

        public string LogFilePath { get; set; }

        public bool LogIsActive => !string.IsNullOrEmpty(LogFilePath);

        /// <summary>
        /// Bit flags of extra detail to log, e.g. 65536 for the entity connection strings.
        /// </summary>
        public int DetailLevel { get; set; }

        /// <summary>
        /// checkForDups skips a message equal to the last one; guardInsert keeps a failed write
        /// from throwing to the caller.
        /// </summary>
        public void InsertMsg(string msg, bool checkForDups = false, bool guardInsert = false)
        {
            if (!LogIsActive)
            {
                return;
            }
            lock (m_Lock)
            {
                if (checkForDups && msg == m_LastMsg)
                {
                    return;
                }
                m_LastMsg = msg;
                try
                {
                    File.AppendAllText(LogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{System.Threading.Thread.CurrentThread.ManagedThreadId}] {msg}{Environment.NewLine}");
                }
                catch (IOException) when (guardInsert)
                {
                }
            }
        }
    }
}
