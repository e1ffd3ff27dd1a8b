// Stand-in for the maker's SPIStdBaseWLib, not in this repository: only the members MftDbLib calls.
using System;
using System.Diagnostics;
using LandaRia;

namespace SPIStdBaseWLib
{
    /// <summary>Windows services of SPIBase: the event log and the user and machine names.</summary>
    public class SPIBaseW : IDisposable
    {
        private readonly SPIBase m_cls;
        private EventLog m_EventLog;

        public SPIBaseW(SPIBase cls)
        {
            m_cls = cls;
        }

        /// <summary>"DOMAIN\user on MACHINE", as written to AlterUser columns.</summary>
        public static string UserAndMachineNames => $"{Environment.UserDomainName}\\{Environment.UserName} on {Environment.MachineName}";

        /// <summary>
        /// Writes the event to the Windows Application event log under the product's name, where
        /// there is one, and to the SPIBase log.
        /// </summary>
        public void SPI_LogEvent(string msg, EventLogEntryType type, int id = 0)
        {
            try
            {
                if (m_EventLog == null)
                {
                    m_EventLog = new EventLog("Application") { Source = m_cls.ProductName };
                }
                m_EventLog.WriteEntry(msg, type, id);
            }
            catch (Exception ex)
            {
                if (m_cls.cSPILog.LogIsActive)
                {
                    m_cls.cSPILog.InsertMsg($"Event log write failed: {ex.Message}", false, true);
                }
            }
            if (m_cls.cSPILog.LogIsActive)
            {
                m_cls.cSPILog.InsertMsg($"Event {type} {id}: {msg}", false, true);
            }
        }

        public void Dispose()
        {
            m_EventLog?.Dispose();
            m_EventLog = null;
        }
    }

    /// <summary>The name of a computer.</summary>
    public class MachineName
    {
        private MachineName(string name)
        {
            ComputerName = name;
        }

        public static MachineName LocalMachine => new MachineName(Environment.MachineName);

        public string ComputerName { get; }

        public string ComputerNameUpper => ComputerName.ToUpperInvariant();
    }
}
