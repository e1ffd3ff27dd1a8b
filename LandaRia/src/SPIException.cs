using System;
using System.Text;

namespace LandaRia
{
    /// <summary>
    /// An error with its severity, category and code; the inner exception is the cause.
    /// </summary>
    public class SPIException : Exception
    {
        public SPIBase.EventSeverity Severity { get; }
        public SPIBase.EventCategory Category { get; }
        public int ErrorCode { get; }

        /// <summary>
        /// AttachNow also attaches the error to the log as it is made.
        /// </summary>
        public SPIException(SPIBase cls, bool AttachNow, Exception inner, int ErrorCode, string Message, SPIBase.EventSeverity Severity, SPIBase.EventCategory Category, string Extra = "")
            : base(Message + Extra, inner)
        {
            this.ErrorCode = ErrorCode;
            this.Severity = Severity;
            this.Category = Category;
            if (AttachNow)
            {
                cls.SPI_ErrAttach(ErrorCode, Message + Extra, false, -1, false, Severity, Category, inner);
            }
        }

        public SPIException(SPIBase cls, Exception inner, int ErrorCode, string Message, SPIBase.EventSeverity Severity = SPIBase.EventSeverity.SPI_SEV_ERROR, SPIBase.EventCategory Category = SPIBase.EventCategory.SPI_CAT_NONE, string Extra = "")
            : this(cls, true, inner, ErrorCode, Message, Severity, Category, Extra)
        {
        }

        /// <summary>
        /// The messages of the exception and of each inner exception, one a line.
        /// </summary>
        public static string SPI_ExceptionMessage(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }
                sb.Append(e.Message);
            }
            return sb.ToString();
        }
    }
}
