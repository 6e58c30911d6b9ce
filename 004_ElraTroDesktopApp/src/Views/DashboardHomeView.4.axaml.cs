/*
 * Builds one dashboard tile in code: a button whose content stacks a header row, a large figure, a
 * caption, a thin divider and a two-column footer. Each text and state comes from bindings on the
 * tile's own data context. The command is the exception: it is read from the data context of the
 * nearest enclosing ItemsControl, so one command serves every tile. Colours come from resource
 * observables, so the brushes follow later resource changes. The button is returned as the root of
 * the tree.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElraTro.Desktop.App.Views
{
public partial class DashboardHomeView : UserControl
{
  private partial class XamlClosure_25
  {
    public static object Build_6(IServiceProvider serviceProvider)
    {
      var button = new Button();
      button.Classes.Add("tile");
      button.Margin = new Thickness(0, 0, 12, 12);
      button.Padding = new Thickness(16, 12, 16, 12);
      button.HorizontalAlignment = HorizontalAlignment.Left;
      button.HorizontalContentAlignment = HorizontalAlignment.Left;
      // The tile's data context is its own item, so the command is found on the ancestor
      // ItemsControl's data context instead. The item's Name is then passed as the parameter,
      // which tells the command which tile was clicked.
      button.Bind(Button.CommandProperty, new Binding("DataContext.OpenSalesRegisterCommand")
      {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
      });
      button.Bind(Button.CommandParameterProperty, new Binding("Name"));
      ToolTip.SetTip(button, "Open the Sales Register");

      var content = new StackPanel { Spacing = 4 };
      button.Content = content;

      // The title takes the remaining width and the chip only the width it needs, which keeps the
      // chip at the right edge.
      var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
      content.Children.Add(header);

      var title = new TextBlock();
      header.Children.Add(title);
      title.Bind(TextBlock.TextProperty, new Binding("Title"));
      title.FontWeight = FontWeight.SemiBold;
      title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("InkSoft"));

      var chip = new Border();
      header.Children.Add(chip);
      Grid.SetColumn(chip, 1);
      chip.Classes.Add("chip");
      // The "up" class is applied only while IsUp is true. The chip stays hidden unless HasDelta
      // is true.
      chip.BindClass("up", new Binding("IsUp"), null);
      chip.Bind(Visual.IsVisibleProperty, new Binding("HasDelta"));
      chip.Bind(ToolTip.TipProperty, new Binding("Caption"));
      var delta = new TextBlock();
      chip.Child = delta;
      delta.Bind(TextBlock.TextProperty, new Binding("Delta"));

      var figure = new TextBlock();
      content.Children.Add(figure);
      figure.Bind(TextBlock.TextProperty, new Binding("Value"));
      figure.Classes.Add("figure");
      figure.FontSize = 26;

      var caption = new TextBlock();
      content.Children.Add(caption);
      // For a Caption of "+4%", this shows "Sales · change +4%".
      caption.Bind(TextBlock.TextProperty, new Binding("Caption") { StringFormat = "Sales · change {0}" });
      caption.Classes.Add("caption");

      var line = new Border();
      content.Children.Add(line);
      line.Height = 1;
      line.Bind(Border.BackgroundProperty, line.GetResourceObservable("Line"));
      line.Margin = new Thickness(0, 4, 0, 4);

      // Two equal columns hold purchase on the left and gross profit in column 1 on the right.
      var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
      content.Children.Add(footer);

      var purchasePanel = new StackPanel();
      footer.Children.Add(purchasePanel);
      var purchaseLabel = new TextBlock();
      purchasePanel.Children.Add(purchaseLabel);
      purchaseLabel.Text = "Purchase";
      purchaseLabel.Classes.Add("caption");
      var purchaseValue = new TextBlock();
      purchasePanel.Children.Add(purchaseValue);
      purchaseValue.Bind(TextBlock.TextProperty, new Binding("PurchaseValue"));
      purchaseValue.FontWeight = FontWeight.SemiBold;
      purchaseValue.Bind(TextBlock.ForegroundProperty, purchaseValue.GetResourceObservable("Ink"));

      var profitPanel = new StackPanel();
      footer.Children.Add(profitPanel);
      Grid.SetColumn(profitPanel, 1);
      var profitLabel = new TextBlock();
      profitPanel.Children.Add(profitLabel);
      profitLabel.Classes.Add("caption");
      // The label joins a fixed run with a bound run, so a PurchaseDelta of "12%" reads "Gross
      // profit · 12%".
      profitLabel.Inlines!.Add(new Run { Text = "Gross profit · " });
      var profitDelta = new Run();
      profitDelta.Bind(Run.TextProperty, new Binding("PurchaseDelta"));
      profitLabel.Inlines.Add(profitDelta);
      var grossProfit = new TextBlock();
      profitPanel.Children.Add(grossProfit);
      grossProfit.Bind(TextBlock.TextProperty, new Binding("GrossProfit"));
      grossProfit.FontWeight = FontWeight.SemiBold;
      grossProfit.Bind(TextBlock.ForegroundProperty, grossProfit.GetResourceObservable("MoneyDeep"));

      return button;
    }
  }
}
}
