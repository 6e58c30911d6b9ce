using ElraTro.Desktop.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;

namespace ElraTro.Desktop.App.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Mouse back button (XButton1) navigates back in the shell; any other press just runs the base
    /// handling.
    /// </summary>
    protected override async void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        if (e.GetCurrentPoint(this).Properties.PointerUpdateKind != PointerUpdateKind.XButton1Pressed)
        {
            return;
        }

        // Marked handled before the await so parent controls don't also react to the same back
        // press.
        e.Handled = true;

        // Without the shell's view model as DataContext the press is still swallowed but nothing
        // navigates.
        if (DataContext is MainWindowViewModel shell)
        {
            shell.NavigateBack();
        }
    }
}
