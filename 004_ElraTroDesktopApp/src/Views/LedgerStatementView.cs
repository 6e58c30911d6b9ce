namespace ElraTro.Desktop.App.Views
{
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Input;
    using global::Avalonia.LogicalTree;
    using global::Avalonia.Markup.Xaml;
    using global::System;
    using global::System.CodeDom.Compiler;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Runtime.CompilerServices;
    using global::Avalonia.VisualTree;
    using ElraTro.Desktop.App.ViewModels;

    public partial class LedgerStatementView : UserControl
    {
        public LedgerStatementView()
        {
            InitializeComponent();
        }

        private void Open(ListBox list)
        {
            if (list.SelectedItem is LedgerStatementRowItem row && row.IsVoucher
                && DataContext is LedgerStatementViewModel vm)
                vm.OpenVoucherCommand.Execute(row);
        }

        private void OnRowTapped(object? sender, TappedEventArgs e)
        {
            if (sender is ListBox list && e.Source is Visual src
                && src.FindAncestorOfType<ListBoxItem>(true) != null)
                Open(list);
        }

        // Enter opens the highlighted voucher (for keyboard-only navigation).
        private void OnRowKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None
                && sender is ListBox list)
            {
                e.Handled = true;
                Open(list);
            }
        }

    }
}
