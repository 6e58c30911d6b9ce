/*
 * Builds in code the row shown for each voucher line and binds every control to that line's
 * properties. LineTemplate wraps BuildLineRow, so Avalonia calls it once per item and the
 * VoucherLineModel becomes the row's data context. A grid at the top holds the editable fields.
 * Below it sits a bordered pending-bill picker whose visibility, list, note and summary follow the
 * line's own state. Delete and spot-create reach outward through ViewModelBinding instead of a
 * plain Binding on the line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.VisualTree;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

/// <summary>Code-behind: wires each line's combo dropdown to open on keyboard
/// focus (Tab-in) so a Tally-style operator can Tab into the ledger field and
/// just start typing - without having to spot and click the small dropdown
/// arrow. Setting IsDropDownOpen directly is the clean way to do this in Avalonia.
/// GotFocus bubbles up from the ledger combo to this UserControl.</summary>
public partial class VoucherEntryView : UserControl
{
    /// <summary>Row template for one voucher line: ledger, amount, bill-ref kind,
    /// bill ref, narration and a delete button, with the pending-bill picker below.</summary>
    internal static readonly FuncDataTemplate<VoucherLineModel> LineTemplate =
        new((_, scope) => BuildLineRow(scope));

    /// <summary>
    /// The root StackPanel stacks the field grid above the picker, so the order in which they are
    /// added sets their vertical order.
    /// </summary>
    private static Control BuildLineRow(INameScope scope)
    {
        var root = new StackPanel { Margin = new Thickness(0, 4, 0, 4), Spacing = 4 };

        // The fixed 130 column and the Auto button column are sized first, and the star columns
        // share the rest 3:1:1:2. For example, at 830 wide with a 30-wide button, 670 is left:
        // about 287 for ledger, 96 each for amount and bill ref, and 191 for narration.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("3*,*,130,*,2*,Auto") };
        root.Children.Add(row);

        var ledger = new SearchComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 8, 0),
            PlaceholderText = "Select ledger",
            CreateKind = "ledger",
            ItemTemplate = LedgerItemTemplate,
        };
        Grid.SetColumn(ledger, 0);
        // Each line supplies its own LedgerChoices, so rows can offer different ledger lists.
        ledger.Bind(SearchComboBox.ItemsSourceProperty, new Binding("LedgerChoices"));
        ledger.Bind(SearchComboBox.SelectedItemProperty, new Binding("Ledger"));
        // The create command comes through ViewModelBinding, not from the line model as the
        // neighbouring bindings do.
        ledger.Bind(SearchComboBox.CreateCommandProperty, ViewModelBinding("SpotCreateCommand"));
        // An empty Binding passes the line model itself, so the create command knows which line
        // asked for a new ledger.
        ledger.Bind(SearchComboBox.CreateCommandParameterProperty, new Binding());
        row.Children.Add(ledger);

        var amount = new TextBox { Watermark = "Amount", Margin = new Thickness(0, 0, 8, 0) };
        Grid.SetColumn(amount, 1);
        amount.Bind(TextBox.TextProperty, new Binding("Amount"));
        row.Children.Add(amount);

        // Every row shares the same static BillRefKinds list.
        var refKind = new ComboBox
        {
            ItemsSource = VoucherLineModel.BillRefKinds,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 8, 0),
        };
        Grid.SetColumn(refKind, 2);
        refKind.Bind(ComboBox.SelectedItemProperty, new Binding("BillRefKind"));
        ToolTip.SetTip(refKind, "Bill-wise tracking: New Ref raises a bill, Against Ref settles one, Advance / On Account are unallocated");
        row.Children.Add(refKind);

        var billRef = new TextBox { Watermark = "Bill ref / no.", Margin = new Thickness(0, 0, 8, 0) };
        Grid.SetColumn(billRef, 3);
        billRef.Bind(TextBox.TextProperty, new Binding("BillReference"));
        row.Children.Add(billRef);

        var narration = new TextBox { Watermark = "Line narration...", Margin = new Thickness(0, 0, 8, 0) };
        Grid.SetColumn(narration, 4);
        narration.Bind(TextBox.TextProperty, new Binding("Narration"));
        row.Children.Add(narration);

        // The delete button is left out of focus, so Tab moves from narration straight to the next
        // focusable control.
        var remove = new Button { Content = "✕", IsTabStop = false, Focusable = false };
        remove.Classes.Add("danger");
        Grid.SetColumn(remove, 5);
        remove.Bind(Button.CommandProperty, ViewModelBinding("RemoveLineCommand"));
        // The parameter is the line model itself, so RemoveLineCommand knows which line to drop.
        remove.Bind(Button.CommandParameterProperty, new Binding());
        row.Children.Add(remove);

        var picker = new Border
        {
            Name = "BillPickerPanel",
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 8, 10, 8),
        };
        // The panel is registered in this row's own name scope, so a lookup by "BillPickerPanel"
        // finds the picker of this row only.
        scope.Register("BillPickerPanel", picker);
        picker.Bind(Visual.IsVisibleProperty, new Binding("ShowBillPicker"));
        // The brushes are taken from resource observables, so they resolve from the surrounding
        // resources once attached and follow later resource changes.
        picker.Bind(Border.BackgroundProperty, picker.GetResourceObservable("BrandBlueSoft"));
        picker.Bind(Border.BorderBrushProperty, picker.GetResourceObservable("BrandBlueLine"));
        root.Children.Add(picker);

        var pickerBody = new StackPanel { Spacing = 6 };
        picker.Child = pickerBody;

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        pickerBody.Children.Add(header);

        var title = new TextBlock
        {
            Text = "Pending bills - tick the ones this amount settles (Enter ticks, then type the amount applied)",
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(title, 0);
        header.Children.Add(title);

        // This button is kept out of the tab order, so keyboard flow stays within the bill list.
        var autoPick = new Button { Content = "Auto-pick oldest bills", IsTabStop = false };
        autoPick.Classes.Add("secondary");
        Grid.SetColumn(autoPick, 1);
        // This is a plain Binding, so the auto-pick command lives on the line model rather than on
        // the view model.
        autoPick.Bind(Button.CommandProperty, new Binding("AutoPickOldestBillsCommand"));
        autoPick.Bind(Visual.IsVisibleProperty, new Binding("HasPendingBills"));
        ToolTip.SetTip(autoPick, "Applies the amount to the oldest bills first");
        header.Children.Add(autoPick);

        var loading = new TextBlock { Text = "Loading pending bills…" };
        loading.Classes.Add("caption");
        loading.Bind(Visual.IsVisibleProperty, new Binding("IsLoadingBills"));
        pickerBody.Children.Add(loading);

        // Each pending bill is drawn with PendingBillTemplate.
        var bills = new ItemsControl { ItemTemplate = PendingBillTemplate };
        bills.Bind(ItemsControl.ItemsSourceProperty, new Binding("PendingBills"));
        pickerBody.Children.Add(bills);

        var error = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFB45309),
            TextWrapping = TextWrapping.Wrap,
        };
        error.Bind(TextBlock.TextProperty, new Binding("BillsNote"));
        // The error text shows only while BillsNote is non-null; an empty string still counts as
        // set.
        error.Bind(Visual.IsVisibleProperty, new Binding("BillsNote") { Converter = ObjectConverters.IsNotNull });
        pickerBody.Children.Add(error);

        var summary = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        summary.Bind(TextBlock.TextProperty, new Binding("BillSummary"));
        // The summary and overSummary blocks show the same BillSummary text. The leading "!"
        // negates BillsOverApplied, so exactly one of them is visible, and the over-applied one
        // uses its own foreground.
        summary.Bind(Visual.IsVisibleProperty, new Binding("!BillsOverApplied"));
        pickerBody.Children.Add(summary);

        var overSummary = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new ImmutableSolidColorBrush(0xFFB91C1C),
        };
        overSummary.Bind(TextBlock.TextProperty, new Binding("BillSummary"));
        overSummary.Bind(Visual.IsVisibleProperty, new Binding("BillsOverApplied"));
        pickerBody.Children.Add(overSummary);

        // The root is returned unattached, and the template places it as the item's content.
        return root;
    }
}
