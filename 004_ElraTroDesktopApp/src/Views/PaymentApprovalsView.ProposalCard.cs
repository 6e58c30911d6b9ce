using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class PaymentApprovalsView : UserControl
{
    /// <summary>One of the user's own proposals: party and amount, then paying ledger, date, status and the checker's remarks.</summary>
    private static Control BuildProposalCard()
    {
        var panel = new StackPanel { Spacing = 2 };

        // The party name takes the remaining width and the amount keeps its natural width on the
        // right, so long names never push the amount off.
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var party = new TextBlock { FontWeight = FontWeight.SemiBold };
        party.Bind(TextBlock.TextProperty, new Binding("PartyLedgerName"));
        head.Children.Add(party);
        var amount = new TextBlock { FontWeight = FontWeight.SemiBold };
        // Rupees with group separators and two decimals, e.g. 1234.5 shows as ₹1,234.50.
        amount.Bind(TextBlock.TextProperty, new Binding("Amount") { StringFormat = "₹{0:N2}" });
        Grid.SetColumn(amount, 1);
        head.Children.Add(amount);
        panel.Children.Add(head);

        var detail = new TextBlock { FontSize = 12, Foreground = AppBrush("InkMuted") };
        // Paying ledger, the proposed date as day-month-year and the status share one muted line,
        // separated by a dot.
        detail.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "From {0} on {1:dd-MM-yyyy} · {2}",
            Bindings = { new Binding("PayFromLedgerName"), new Binding("ProposedPaymentDate"), new Binding("Status") }
        });
        panel.Children.Add(detail);

        var remarks = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        remarks.Bind(TextBlock.TextProperty, new Binding("DecisionRemarks"));
        // Hidden while there are no remarks, so a proposal without a decision takes no extra line.
        remarks.Bind(Visual.IsVisibleProperty, new Binding("DecisionRemarks") { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
        panel.Children.Add(remarks);

        return new Border
        {
            BorderBrush = AppBrush("Line"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(4, 8),
            Child = panel
        };
    }

    /// <summary>A tick box for one account group in the creditor-groups setting.</summary>
    private static Control BuildCreditorGroupChoice()
    {
        var check = new CheckBox { Margin = new Thickness(0, 2) };
        check.Bind(ContentControl.ContentProperty, new Binding(nameof(CreditorGroupChoice.Label)));
        // Two-way, so ticking the box writes IsSelected back to the choice.
        check.Bind(CheckBox.IsCheckedProperty, new Binding(nameof(CreditorGroupChoice.IsSelected)) { Mode = BindingMode.TwoWay });
        return check;
    }
}
