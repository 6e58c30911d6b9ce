/*
 * Builds the whole Collections by Salesman screen in code from a CollectionsBySalesmanViewModel
 * each time the DataContext changes. A header holds the date filters, status lines and either a
 * hand-over form or a read-only note, and a scrolling list of per-collector cards sits below it.
 * Most text is bound to view-model properties by name. The date pickers and the tick boxes push
 * changes back into the view model. CanHandOver is read once per build, so it decides which
 * controls exist until the DataContext changes again.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

/// <summary>Collections by Salesman — one card per collector with the amounts
/// still pending hand-over; users who can hand over tick items and mark them
/// as received.</summary>
public sealed class CollectionsBySalesmanView : UserControl
{
    /// <summary>
    /// Expression-bodied, so every access creates a new brush. The four brushes colour secondary
    /// text, errors, pending amounts and settled amounts or success messages.
    /// </summary>
    private static IBrush Muted => new SolidColorBrush(Color.Parse("#6B7A90"));
    private static IBrush Bad => new SolidColorBrush(Color.Parse("#C62828"));
    private static IBrush Warn => new SolidColorBrush(Color.Parse("#B45309"));
    private static IBrush Good => new SolidColorBrush(Color.Parse("#2E7D32"));

    public CollectionsBySalesmanView()
    {
        // The tree is rebuilt from scratch on each DataContext change. Any other DataContext type,
        // including null, leaves the view empty.
        DataContextChanged += (_, _) => Content = DataContext is CollectionsBySalesmanViewModel vm
            ? Build(vm)
            : null;
    }

    private static Button Btn(string text, bool primary = false)
    {
        var b = new Button { Content = text, Padding = new Thickness(10, 5), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        if (primary) b.Classes.Add("primary");
        return b;
    }

    /// <summary>
    /// Binds against the control's inherited DataContext, which is the view model here, and returns
    /// the control so it can be created and bound inside one initializer.
    /// </summary>
    private static T B<T>(T c, AvaloniaProperty p, string path, BindingMode mode = BindingMode.OneWay) where T : Control
    {
        c.Bind(p, new Binding(path) { Mode = mode });
        return c;
    }

    private static Control Labeled(string label, Control c) => new StackPanel
    {
        Spacing = 2, Margin = new Thickness(0, 0, 10, 6),
        Children = { new TextBlock { Text = label, FontSize = 11, Foreground = Muted }, c }
    };

    private Control Build(CollectionsBySalesmanViewModel vm)
    {
        var header = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 10),
            Children =
            {
                new TextBlock { Text = "Collections by Salesman", FontSize = 20, FontWeight = FontWeight.Bold },
                new TextBlock { Text = "What each salesman / trip manager collected, what reached the office, and what is still with them.",
                    Foreground = Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap },
            }
        };

        // DateOnly has no time part, so the picker gets midnight of that day.
        var from = new CalendarDatePicker { Width = 140, SelectedDate = vm.From.ToDateTime(TimeOnly.MinValue) };
        var to = new CalendarDatePicker { Width = 140, SelectedDate = vm.To.ToDateTime(TimeOnly.MinValue) };
        // A cleared picker (null date) is ignored, and the view model keeps its previous date. The
        // reload is started without being awaited, so the handler returns right away.
        from.SelectedDateChanged += (_, _) => { if (from.SelectedDate is { } d) { vm.From = DateOnly.FromDateTime(d); _ = vm.LoadAsync(); } };
        to.SelectedDateChanged += (_, _) => { if (to.SelectedDate is { } d) { vm.To = DateOnly.FromDateTime(d); _ = vm.LoadAsync(); } };

        var refresh = Btn("⟳ Refresh");
        refresh.Command = vm.LoadCommand;

        var filters = new WrapPanel
        {
            Children =
            {
                Labeled("From", from), Labeled("To", to), refresh,
            }
        };

        var totals = B(new TextBlock { FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 6), TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, nameof(CollectionsBySalesmanViewModel.TotalsText));
        var error = B(new TextBlock { Foreground = Bad, TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, nameof(CollectionsBySalesmanViewModel.ErrorMessage));
        var status = B(new TextBlock { Foreground = Good, TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, nameof(CollectionsBySalesmanViewModel.StatusMessage));
        // The indeterminate bar is shown only while the view model reports IsLoading.
        var busy = B(new ProgressBar { IsIndeterminate = true, Height = 3 }, IsVisibleProperty, nameof(CollectionsBySalesmanViewModel.IsLoading));

        // Hand-over panel when the user can hand over, otherwise a read-only note.
        Control handOver;
        if (vm.CanHandOver)
        {
            // TwoWay so typed text flows back into the view model's ReceivedBy and Note.
            var receivedBy = B(new TextBox { Width = 200, MaxLength = 100 }, TextBox.TextProperty, nameof(CollectionsBySalesmanViewModel.ReceivedBy), BindingMode.TwoWay);
            var note = B(new TextBox { Width = 240, MaxLength = 200, Watermark = "Optional" }, TextBox.TextProperty, nameof(CollectionsBySalesmanViewModel.Note), BindingMode.TwoWay);
            var mark = Btn("✔ Mark ticked as received", primary: true);
            mark.Command = vm.MarkReceivedCommand;
            // Enablement also follows the view model's CanMarkReceived flag, on top of the
            // command.
            B(mark, InputElement.IsEnabledProperty, nameof(CollectionsBySalesmanViewModel.CanMarkReceived));
            var selected = B(new TextBlock { Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0) }, TextBlock.TextProperty, nameof(CollectionsBySalesmanViewModel.SelectedText));
            handOver = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#F1F5F9")), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8), Margin = new Thickness(0, 0, 0, 8),
                Child = new WrapPanel
                {
                    Children = { Labeled("Received by *", receivedBy), Labeled("Note", note), mark, selected }
                },
            };
        }
        else
        {
            handOver = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#EFF6FF")), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8), Margin = new Thickness(0, 0, 0, 8),
                Child = new TextBlock { Text = vm.CollectorNote, TextWrapping = TextWrapping.Wrap },
            };
        }

        // Each item becomes a card built by Card. The null check covers the template being called
        // without an item.
        var cards = new ItemsControl
        {
            ItemsSource = vm.Collectors,
            ItemTemplate = new FuncDataTemplate<CollectorCard>((card, _) => card is null ? new Border() : Card(vm, card)),
        };

        var head = new StackPanel
        {
            Children = { header, filters, busy, error, status, totals, handOver }
        };
        // The header is docked on top, and the ScrollViewer, added last, fills the remaining
        // space.
        DockPanel.SetDock(head, Dock.Top);

        return new DockPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                head,
                new ScrollViewer { Content = cards, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled },
            }
        };
    }

    /// <summary>
    /// Builds one collector card. A card with nothing pending shows only its name, figures and
    /// pending line. When items are pending, it adds the list of rows and, for users who can hand
    /// over, a tick-all box and a tick box per row.
    /// </summary>
    private static Control Card(CollectionsBySalesmanViewModel vm, CollectorCard card)
    {
        var body = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = card.Name, FontSize = 15, FontWeight = FontWeight.Bold },
                new TextBlock { Text = card.Figures, Foreground = Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = card.PendingText, Foreground = card.HasPending ? Warn : Good, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 2, 0, 0) },
            }
        };
        var inner = new StackPanel { Children = { body } };

        if (card.HasPending)
        {
            if (vm.CanHandOver)
            {
                var all = new CheckBox { Content = $"Tick all of {card.Name}", Margin = new Thickness(0, 4, 0, 0) };
                // The tick-all box is not bound. Checking it passes true and unchecking passes
                // false to TickAllOf, and ticking rows one by one does not change its state.
                all.IsCheckedChanged += (_, _) => vm.TickAllOf(card, all.IsChecked == true);
                inner.Children.Add(all);
            }
            inner.Children.Add(new ItemsControl
            {
                ItemsSource = card.Pending,
                ItemTemplate = new FuncDataTemplate<PendingHandOverRow>((row, _) =>
                {
                    if (row is null) return new Border();
                    // This plain text block is shown only in read-only mode. With hand-over
                    // rights, the row's text becomes the check box content instead.
                    var text = new TextBlock { Text = row.Text, VerticalAlignment = VerticalAlignment.Center };
                    var amt = new TextBlock { Text = row.AmountText, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };

                    Control lineContent = text;
                    if (vm.CanHandOver)
                    {
                        var check = new CheckBox { Content = row.Text };
                        // The item template's DataContext is the row, so this binds the row's
                        // IsTicked flag, and TwoWay writes each tick back to the row.
                        check.Bind(CheckBox.IsCheckedProperty, new Binding(nameof(PendingHandOverRow.IsTicked)) { Mode = BindingMode.TwoWay });
                        lineContent = check;
                    }
                    // The horizontal line puts the label or check box first and the amount after
                    // it.
                    var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 2, 0, 0) };
                    line.Children.Add(lineContent);
                    line.Children.Add(amt);
                    return line;
                }),
            });
        }

        return new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#E2E8F0")), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10), Margin = new Thickness(0, 0, 0, 8),
            Child = inner,
        };
    }
}
