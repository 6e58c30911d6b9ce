/*
 * Handles focus behaviour for the voucher line-item editors and builds, in code, a row control for
 * a pending document list. A SKU search box that gains focus with an item already chosen has its
 * text cleared and its dropdown opened, then the view model is told which line is active. A
 * discount box moves its caret to the end and closes an autocomplete dropdown found under the
 * view. The row builder lays out six grid columns whose text comes from bindings on the row's own
 * data context, so one built row shows whichever document item it is given. Brushes are looked up
 * by key, first from this control and then from the application.
 */
namespace ElraTro.Desktop.App.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.VisualTree;
using ElraTro.Desktop.App.ViewModels;

public partial class VoucherEntryView : UserControl
{
    private void SkuSearchBox_GotFocus(object? sender, GotFocusEventArgs e)
    {
        // All three type checks must pass or nothing happens: the sender's DataContext must be the
        // line item, and this view's DataContext the voucher view model.
        if (sender is AutoCompleteBox acb && acb.DataContext is LineItemVM line && DataContext is VoucherEntryViewModel vm)
        {
            if (acb.SelectedItem != null)
            {
                // Search query and results persist from the last selection —
                // clear the stale display text and open the dropdown so the user
                // immediately sees the full catalog rather than the old filtered set.
                acb.Text = string.Empty;
                acb.IsDropDownOpen = true;
            }
            // Runs whether or not an item was already selected, so focusing an empty search box
            // still marks its line active.
            vm.SetActiveLine(line);
        }
    }

    private void DiscountBox_GotFocus(object? sender, GotFocusEventArgs e)
    {
        // With null text the caret goes to 0; otherwise it sits after the last character, so
        // typing appends to the current discount.
        if (sender is TextBox tb)
            tb.CaretIndex = tb.Text?.Length ?? 0;

        // FindDescendantOfType returns the first AutoCompleteBox found below this view, which is
        // not tied to the row whose discount box has focus.
        if (this.FindDescendantOfType<AutoCompleteBox>() is AutoCompleteBox acb)
        {
            acb.IsDropDownOpen = false;
        }
    }

    private Control BuildPendingDocumentRow()
    {
        var border = new Border();
        border.BorderBrush = LookupResource("SurfaceSunken") as IBrush;
        border.BorderThickness = new Thickness(0, 0, 0, 1);
        border.Padding = new Thickness(12, 10, 12, 10);
        // The alpha byte is zero, so the row is see-through, yet having a non-null background lets
        // the whole row area take pointer input.
        border.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("160,180,100,80,120,Auto")
        };
        border.Child = grid;

        // Reference number
        var referencePanel = new StackPanel { Spacing = 2 };
        Grid.SetColumn(referencePanel, 0);
        var referenceText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            Foreground = new ImmutableSolidColorBrush(0xFF4338CAu)
        };
        referenceText.Bind(TextBlock.TextProperty, new Binding("ReferenceNo"));
        referencePanel.Children.Add(referenceText);
        referencePanel.Children.Add(CreateCaption("Reference No"));
        grid.Children.Add(referencePanel);

        // Party
        var partyPanel = new StackPanel { Spacing = 2 };
        Grid.SetColumn(partyPanel, 1);
        var partyText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12.5,
            Foreground = LookupResource("Ink") as IBrush
        };
        partyText.Bind(TextBlock.TextProperty, new Binding("PartyName"));
        partyPanel.Children.Add(partyText);
        var partyDetailText = new TextBlock
        {
            FontSize = 10,
            Foreground = LookupResource("InkMuted") as IBrush
        };
        partyDetailText.Bind(TextBlock.TextProperty, new Binding("PartyDetail"));
        partyPanel.Children.Add(partyDetailText);
        grid.Children.Add(partyPanel);

        // Date
        var datePanel = new StackPanel { Spacing = 2 };
        Grid.SetColumn(datePanel, 2);
        var dateText = new TextBlock
        {
            FontSize = 12,
            Foreground = LookupResource("InkSoft") as IBrush
        };
        // A Date of 5 March 2024 shows as "05-Mar-2024"; the month name follows the current
        // culture.
        dateText.Bind(TextBlock.TextProperty, new Binding("Date") { StringFormat = "dd-MMM-yyyy" });
        datePanel.Children.Add(dateText);
        datePanel.Children.Add(CreateCaption("Date"));
        grid.Children.Add(datePanel);

        // Line items
        var itemsPanel = new StackPanel { Spacing = 2 };
        Grid.SetColumn(itemsPanel, 3);
        var itemsText = new TextBlock
        {
            FontSize = 12,
            Foreground = LookupResource("InkSoft") as IBrush
        };
        // A LineCount of 3 shows as "3 items".
        itemsText.Bind(TextBlock.TextProperty, new Binding("LineCount") { StringFormat = "{0} items" });
        itemsPanel.Children.Add(itemsText);
        itemsPanel.Children.Add(CreateCaption("Line Items"));
        grid.Children.Add(itemsPanel);

        // Total
        var totalPanel = new StackPanel { Spacing = 2 };
        Grid.SetColumn(totalPanel, 4);
        var totalText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 12.5,
            Foreground = new ImmutableSolidColorBrush(0xFF0F766Eu)
        };
        // A TotalAmount of 1234.5 shows as "₹1,234.50" under a culture that groups by comma.
        totalText.Bind(TextBlock.TextProperty, new Binding("TotalAmount") { StringFormat = "₹{0:N2}" });
        totalPanel.Children.Add(totalText);
        totalPanel.Children.Add(CreateCaption("Total"));
        grid.Children.Add(totalPanel);

        // Load button
        var loadButton = new Button();
        Grid.SetColumn(loadButton, 5);
        loadButton.Classes.Add("primary");
        loadButton.Content = "Load into Voucher ➔";
        // The row's DataContext is the document item, so the command is taken from the nearest
        // UserControl ancestor's view model instead.
        loadButton.Bind(Button.CommandProperty, new Binding("DataContext.LoadIntoVoucherCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // A Binding with no path binds to the row's DataContext itself, so the command receives
        // the whole document item.
        loadButton.Bind(Button.CommandParameterProperty, new Binding());
        loadButton.Padding = new Thickness(12, 6, 12, 6);
        loadButton.FontSize = 12;
        loadButton.Background = new ImmutableSolidColorBrush(0xFF4F46E5u);
        grid.Children.Add(loadButton);

        return border;
    }

    private TextBlock CreateCaption(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 10,
            Foreground = LookupResource("InkMuted") as IBrush
        };
    }

    private object? LookupResource(string key)
    {
        // If this control's lookup fails, the application is asked directly; a missing key yields
        // null, and the callers' "as IBrush" also turns a non-brush value into null.
        if (this.TryFindResource(key, out var value))
            return value;
        return Application.Current?.FindResource(key);
    }
}
