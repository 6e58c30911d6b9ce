/*
 * A user control whose constructor builds its visual content from the paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Input;

namespace ElraTro.Desktop.App.Views;

public partial class LoginView : UserControl
{
    public LoginView() => InitializeComponent();

    /// <summary>
    /// Child controls defined in the markup exist only after this runs.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
