/*
 * Avalonia user control whose constructor builds its visual tree from XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ElraTro.Desktop.App.Views;

public partial class ReportConfigurationView : UserControl
{
    public ReportConfigurationView()
    {
        // Named controls from the markup exist only after this call.
        InitializeComponent();
    }
}
