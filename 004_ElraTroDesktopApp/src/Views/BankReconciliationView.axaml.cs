/*
 * Avalonia user control whose constructor builds its content from the paired XAML markup.
 */
using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public partial class BankReconciliationView : UserControl
{
    public BankReconciliationView()
    {
        InitializeComponent();
    }
}
