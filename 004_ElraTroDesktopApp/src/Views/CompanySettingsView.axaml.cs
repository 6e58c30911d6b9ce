/*
 * Code-behind for an Avalonia user control, built from its paired markup at construction.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views
{
    public partial class CompanySettingsView : UserControl
    {
        public CompanySettingsView()
        {
            InitializeComponent();
        }
    }
}
