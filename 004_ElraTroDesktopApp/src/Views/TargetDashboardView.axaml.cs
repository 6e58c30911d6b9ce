using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views
{
    public partial class TargetDashboardView : UserControl
    {
        /// <summary>
        /// Code-behind for the target-system dashboard; logic belongs in the view model.
        /// </summary>
        public TargetDashboardView()
        {
            // Must run first so XAML-declared controls exist before use.
            InitializeComponent();
        }
    }
}
