using System;
using LandaRia;

/// <summary>
/// Global access to the program's SPIBase. The host program sets cSPI once, before any other
/// call (MftDb's constructor does it from the SPIBase it is handed).
/// </summary>
public static class SPIBaseSource
{
    public static SPIBase cSPI;

    /// <summary>
    /// Folder of the running program, ending with a separator.
    /// </summary>
    public static string AppPath => SPIBase.WithSeparator(AppDomain.CurrentDomain.BaseDirectory);

    /// <summary>
    /// Attaches an unexpected exception to the log, with the two texts before its message.
    /// </summary>
    public static void SPI_AssertErrAttach(Exception ex, string a = "", string b = "")
    {
        cSPI.SPI_ErrAttach(0, a + b, false, -1, false, SPIBase.EventSeverity.SPI_SEV_ERROR, SPIBase.EventCategory.SPI_CAT_NONE, ex);
    }
}
