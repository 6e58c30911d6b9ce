#pragma warning disable CS0108, CS0114
namespace ElraTro.Desktop.App.Views {
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Diagnostics;
    using Avalonia.Media;
    using ElraTro.Desktop.App.Controls;
    
    
    /// <summary>
    /// Code-behind for the view in SimpleMasterView.axaml; the grid field is filled from that
    /// markup's name scope, so renaming x:Name there without renaming here leaves
    /// SimpleMasterViewGrid1 null.
    /// </summary>
    public partial class SimpleMasterView : UserControl {
        public SimpleMasterView() {
            // Passing true loads the XAML before the name lookup; without it the grid field stays
            // null.
            InitializeComponent(true);
        }

    }
}
