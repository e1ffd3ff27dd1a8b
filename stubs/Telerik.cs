// Stand-in for Telerik's WPF controls (Telerik.Windows.Controls), not in this repository: each
// control is the WPF control it stands for, with only the members MftDbLib's XAML and code use.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]

namespace Telerik.Windows.Controls
{
    public class RadButton : Button
    {
    }

    public class RadComboBox : ComboBox
    {
    }

    /// <summary>A text box that shows WatermarkContent, grayed, while its text is empty.</summary>
    public class RadWatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkContentProperty =
            DependencyProperty.Register(nameof(WatermarkContent), typeof(object), typeof(RadWatermarkTextBox),
                new PropertyMetadata(null, (d, e) => ((RadWatermarkTextBox)d).UpdateWatermark()));

        public object WatermarkContent
        {
            get => GetValue(WatermarkContentProperty);
            set => SetValue(WatermarkContentProperty, value);
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            UpdateWatermark();
        }

        private void UpdateWatermark()
        {
            if (string.IsNullOrEmpty(Text) && WatermarkContent != null)
            {
                var label = new Label { Content = WatermarkContent, Foreground = Brushes.Gray, Padding = new Thickness(2, 0, 0, 0) };
                // This stub draws the watermark by replacing Background, so a Background the
                // caller set is lost while the text is empty; Telerik's control shows the
                // watermark in its template and leaves Background alone.
                Background = new VisualBrush(label) { AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Center, Stretch = Stretch.None };
            }
            else
            {
                ClearValue(BackgroundProperty);
            }
        }
    }

    /// <summary>Shows its content, and over it BusyContent on a dimmed layer while IsBusy.</summary>
    public class RadBusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty =
            DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(RadBusyIndicator), new PropertyMetadata(false));

        public static readonly DependencyProperty BusyContentProperty =
            DependencyProperty.Register(nameof(BusyContent), typeof(object), typeof(RadBusyIndicator));

        static RadBusyIndicator()
        {
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            var busy = new FrameworkElementFactory(typeof(ContentPresenter));
            busy.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(BusyContentProperty));
            busy.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            busy.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            var layer = new FrameworkElementFactory(typeof(Border));
            layer.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF)));
            layer.SetBinding(VisibilityProperty, new Binding(nameof(IsBusy)) { RelativeSource = RelativeSource.TemplatedParent, Converter = new BooleanToVisibilityConverter() });
            layer.AppendChild(busy);
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(content);
            grid.AppendChild(layer);
            TemplateProperty.OverrideMetadata(typeof(RadBusyIndicator), new FrameworkPropertyMetadata(new ControlTemplate(typeof(RadBusyIndicator)) { VisualTree = grid }));
        }

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        public object BusyContent
        {
            get => GetValue(BusyContentProperty);
            set => SetValue(BusyContentProperty, value);
        }
    }
}
