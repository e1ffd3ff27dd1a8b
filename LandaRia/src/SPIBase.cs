using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;

namespace LandaRia
{
    /// <summary>
    /// The program's base services: enter/exit tracing, the log, error attach, and static helpers.
    /// One instance is made by the host program and set into SPIBaseSource.cSPI.
    /// </summary>
    public class SPIBase
    {
        public enum EnterExitTraceLevels
        {
            SPITrcEnterExitLvl_0 = 0,
            Standard,
            Module,
            Minor,
            MethodDetail,
            Full
        }

        public enum EventSeverity
        {
            SPI_SEV_NONE = 0,
            SPI_SEV_INFO,
            SPI_SEV_NOTICE,
            Warn,
            SPI_SEV_ERROR,
            Critical,
            Error = SPI_SEV_ERROR
        }

        public enum EventCategory
        {
            SPI_CAT_NONE = 0,
            SPI_CAT_CANCEL,
            SPI_CAT_TERMINATE,
            SPI_CAT_NOT_AVAILABLE,
            SPI_CAT_SQL,
            DBMaintenance,
            DBOpenClose
        }

        public enum SPIProgramIds
        {
            gmSPIMFTDbAPI = 1,
            FailOverAgent
        }

        /// <summary>
        /// The value the database uses for "no date".
        /// </summary>
        public static readonly DateTime DBDateZero = new DateTime(1900, 1, 1);

        private class RoutineInfo
        {
            public string Name;
            public Stopwatch Watch;
        }

        private readonly ConcurrentDictionary<int, RoutineInfo> m_ActiveRoutines = new ConcurrentDictionary<int, RoutineInfo>();
        private int m_LastRoutineIdx;
        private string m_SharedDataFolder;

        public SPIBase(string ProductName, SPIProgramIds ProgramId = default)
        {
            this.ProductName = ProductName;
            SPIProgramId = ProgramId;
        }

        public SPILog cSPILog { get; } = new SPILog();
        public string ProductName { get; }
        public SPIProgramIds SPIProgramId { get; }
        public bool SPI_TerminateProgram { get; set; }
        public bool NoUserInterface { get; set; }
        public bool DebugMode { get; set; }

        /// <summary>
        /// Records the routine as entered and returns its index for SPIExit. Indexes start at 1,
        /// so a caller whose SPIEnter never ran can pass 0 to SPIExit.
        /// </summary>
        public int SPIEnter(string RoutineName, EnterExitTraceLevels Level = EnterExitTraceLevels.Standard)
        {
            int idx = Interlocked.Increment(ref m_LastRoutineIdx);
            m_ActiveRoutines[idx] = new RoutineInfo { Name = RoutineName, Watch = Stopwatch.StartNew() };
            if (cSPILog.LogIsActive)
            {
                cSPILog.InsertMsg($"Enter {RoutineName} ({Level})");
            }
            return idx;
        }

        public void SPIExit(int RoutineIdx)
        {
            if (m_ActiveRoutines.TryRemove(RoutineIdx, out RoutineInfo info) && cSPILog.LogIsActive)
            {
                cSPILog.InsertMsg($"Exit {info.Name}, Duration={FormatDuration(info.Watch.Elapsed)}");
            }
        }

        /// <summary>
        /// Per-product, per-version folder under the common application data folder, ending with a
        /// separator. It can be set to another folder.
        /// </summary>
        public string SharedDataFolderForProductVersion
        {
            get
            {
                if (m_SharedDataFolder == null)
                {
                    Version v = (Assembly.GetEntryAssembly() ?? typeof(SPIBase).Assembly).GetName().Version;
                    m_SharedDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName, $"{v.Major}.{v.Minor}");
                }
                return WithSeparator(m_SharedDataFolder);
            }
            set { m_SharedDataFolder = value; }
        }

        /// <summary>
        /// The folder path ending with a separator, as callers join file names straight onto it.
        /// </summary>
        internal static string WithSeparator(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
        }

        public void SharedDataFolderForProductVersionCreate()
        {
            Directory.CreateDirectory(SharedDataFolderForProductVersion);
        }

        public string SPI_GetAppPath()
        {
            return SPIBaseSource.AppPath;
        }

        /// <summary>
        /// The folder part of a path, with or without the trailing separator.
        /// </summary>
        public string SPI_GetDirFromPath(string Path, bool AddSeparator)
        {
            string dir = System.IO.Path.GetDirectoryName(Path);
            return AddSeparator ? dir + System.IO.Path.DirectorySeparatorChar : dir;
        }

        public void TraceDLLVersion()
        {
            if (cSPILog.LogIsActive)
            {
                AssemblyName name = Assembly.GetCallingAssembly().GetName();
                cSPILog.InsertMsg($"{name.Name} version {name.Version}");
            }
        }

        /// <summary>
        /// Attaches an error to the log: its number, text, severity, category and the message chain
        /// of the exception. Terminate asks the program to end through SPI_TerminateProgram.
        /// </summary>
        public void SPI_ErrAttach(int ErrNumber, string ErrText, bool Display, int LineNumber, bool Terminate, EventSeverity Severity, EventCategory Category, Exception ex)
        {
            if (Terminate)
            {
                SPI_TerminateProgram = true;
            }
            if (cSPILog.LogIsActive)
            {
                cSPILog.InsertMsg($"Error {ErrNumber} ({Severity}, {Category}) line {LineNumber}: {ErrText}{(ex == null ? "" : SPIException.SPI_ExceptionMessage(ex) + Environment.NewLine + ex.StackTrace)}", false, true);
            }
        }

        public static string Left(string s, int Length)
        {
            return s == null ? "" : s.Substring(0, Math.Min(Length, s.Length));
        }

        /// <summary>
        /// Substring from a 1-based start, as far as the string goes.
        /// </summary>
        public static string Mid(string s, int Start, int Length)
        {
            if (s == null || Start > s.Length)
            {
                return "";
            }
            return s.Substring(Start - 1, Math.Min(Length, s.Length - Start + 1));
        }

        /// <summary>
        /// "Type.Method" of the frame Depth levels up (0 is StackFrame itself), with the file line
        /// when WithLine and it is known.
        /// </summary>
        public static string StackFrame(bool WithLine, int Depth)
        {
            System.Diagnostics.StackFrame frame = new StackTrace(Depth, WithLine).GetFrame(0);
            MethodBase method = frame?.GetMethod();
            if (method == null)
            {
                return "";
            }
            string ret = method.DeclaringType?.FullName + "." + method.Name;
            if (WithLine && frame.GetFileLineNumber() > 0)
            {
                ret += $" line {frame.GetFileLineNumber()}";
            }
            return ret;
        }

        public static string FormatDuration(double Milliseconds)
        {
            if (Milliseconds < 1000d)
            {
                return Milliseconds.ToString("0.0", CultureInfo.InvariantCulture) + "ms";
            }
            return (Milliseconds / 1000d).ToString("0.000", CultureInfo.InvariantCulture) + "s";
        }

        public static string FormatDuration(TimeSpan ts)
        {
            return FormatDuration(ts.TotalMilliseconds);
        }

        public static TimeSpan RoundSeconds(TimeSpan ts, int Digits)
        {
            return TimeSpan.FromSeconds(Math.Round(ts.TotalSeconds, Digits));
        }
    }
}
