// Stand-in for the maker's SPIWPFLib, not in this repository: only the members MftDbLib calls.
using System;
using System.Windows;
using System.Windows.Controls;
using LandaRia;

namespace SPIWPFLib
{
    /// <summary>The program's message boxes and the theme of its windows.</summary>
    public class WPFTheme
    {
        private readonly SPIBase m_cls;

        public WPFTheme(SPIBase cls)
        {
            m_cls = cls;
        }

        /// <summary>
        /// Shows the message over the owner; the title defaults to the product name. A message box
        /// places itself (centered over its owner), so loc is not needed.
        /// </summary>
        public void DisplayAlert(string msg, Window owner = null, string title = null, WindowStartupLocation loc = WindowStartupLocation.CenterOwner)
        {
            Show(msg, owner, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>Asks the question over the owner; true when the answer is Yes.</summary>
        public bool DisplayConfirm(string msg, Window owner = null, string title = null, WindowStartupLocation loc = WindowStartupLocation.CenterOwner)
        {
            return Show(msg, owner, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>Logs the exception through SPIBase and shows its messages.</summary>
        public void DebugNotify(Exception ex, Window owner = null)
        {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            Show(SPIException.SPI_ExceptionMessage(ex), owner, null, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void SetWindowToTheme(Window w)
        {
            // There is no theme to apply here: the window keeps its own look.
        }

        public void SetPanelToTheme(Panel p)
        {
            // There is no theme to apply here: the panel keeps its own look.
        }

        private MessageBoxResult Show(string msg, Window owner, string title, MessageBoxButton buttons, MessageBoxImage image)
        {
            title = title ?? m_cls.ProductName;
            return owner == null ? MessageBox.Show(msg, title, buttons, image) : MessageBox.Show(owner, msg, title, buttons, image);
        }
    }

    public static class WPFScreen
    {
        /// <summary>Shrinks the window to the work area if larger and moves it inside.</summary>
        public static void FitOntoScreen(Window w, SizeChangedEventArgs e)
        {
            Rect area = SystemParameters.WorkArea;
            double width = Math.Min(e.NewSize.Width, area.Width);
            double height = Math.Min(e.NewSize.Height, area.Height);
            if (width < e.NewSize.Width)
            {
                w.Width = width;
            }
            if (height < e.NewSize.Height)
            {
                w.Height = height;
            }
            if (!double.IsNaN(w.Left))
            {
                w.Left = Math.Max(area.Left, Math.Min(w.Left, area.Right - width));
            }
            if (!double.IsNaN(w.Top))
            {
                w.Top = Math.Max(area.Top, Math.Min(w.Top, area.Bottom - height));
            }
        }
    }
}
