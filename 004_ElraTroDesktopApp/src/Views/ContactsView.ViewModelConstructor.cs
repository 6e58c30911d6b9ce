using Avalonia.Controls;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class ContactsView : UserControl
{
    /// <summary>
    /// Parameterless constructor keeps the view creatable without a view model; DataContext stays
    /// unset until one is assigned.
    /// </summary>
    /// <summary>
    /// Chains to this() so the XAML is loaded before the view model becomes the DataContext.
    /// </summary>
    public ContactsView(ContactsViewModel vm) : this() => DataContext = vm;
}
