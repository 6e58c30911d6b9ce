using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.Client;

namespace ElraTro.Desktop.App.Views;

public partial class PriceListMatrixView : UserControl
{
    /// <summary>
    /// Markup is built from the paired axaml file; this view has no code-behind logic of its own.
    /// </summary>
}
