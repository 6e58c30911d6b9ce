/*
 * Loads the dashboard's markup, then, when a MonthChips list exists, gives it a code-built panel
 * and item button.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace ElraTro.Desktop.App.Views
{
    public partial class TargetDashboardView : UserControl
    {
        public TargetDashboardView()
        {
            // This must run first, or FindControl finds nothing.
            InitializeComponent();
            // The month chips are the first-commit chip panel and buttons.
            if (this.FindControl<ItemsControl>("MonthChips") is { } chips)
            {
                chips.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildChipPanel());
                // Both arguments are ignored, so each item gets the same kind of button.
                chips.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildChipButton());
            }
        }
    }
}
