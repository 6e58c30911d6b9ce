using Avalonia.Controls;
using Avalonia.Input;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class QuotationsView : UserControl
{
    public QuotationsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Double-tap handler; runs the view model's open command with no parameter, so the command
    /// picks the target itself.
    /// </summary>
    private void OnListDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Does nothing when the DataContext is not a QuotationsViewModel, such as null.
        if (DataContext is QuotationsViewModel vm)
            vm.OpenQuotationCommand.Execute(null);
    }
}
