using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// Mouse: tapping a row drills down into it. The tap is only acted on when it
/// really was over a row.
/// Keyboard: bare Enter on the selected row drills down, handled from the
/// lists' own KeyDown.
/// After a drilldown the same row is selected again and the list gets the focus back.
/// </summary>
public partial class FinancialStatementView : UserControl
{
    private FinancialStatementViewModel? _vm;
    private bool _focusedOnce;

    public FinancialStatementView()
    {
        InitializeComponent();
        // The rows of every list take the row builders: the trial balance's four-amount row and the
        // T-accounts' one-amount row; the period chips take the chip builders.
        DataTemplates.Add(new FuncDataTemplate<FinancialLineDisplayItem>((_, _) => BuildStatementRow()));
        DataTemplates.Add(new FuncDataTemplate<TAccountLineItem>((line, _) => RowTemplate.Build(line)));
        MonthChipList.ItemsPanel = new FuncTemplate<Panel?>(ToolChipTemplates.BuildChipPanel);
        MonthChipList.ItemTemplate = new FuncDataTemplate<PeriodChip>((_, _) => ToolChipTemplates.BuildToolChip());
        QuarterChipList.ItemsPanel = new FuncTemplate<Panel?>(ToolChipTemplates.BuildChipPanel);
        QuarterChipList.ItemTemplate = new FuncDataTemplate<PeriodChip>((_, _) => ToolChipTemplates.BuildAltToolChip());
        DataContextChanged += (_, _) =>
        {
            if (_vm != null) _vm.PropertyChanged -= OnVmChanged;
            _vm = DataContext as FinancialStatementViewModel;
            if (_vm != null) _vm.PropertyChanged += OnVmChanged;
        };
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(FinancialStatementViewModel.HasLines)) return;
        // Focus is given to the trial balance only the first time lines arrive, so later reloads
        // leave the user's focus alone.
        if (_vm?.HasLines == true && !_focusedOnce)
        {
            _focusedOnce = true;
            Dispatcher.UIThread.Post(() =>
            {
                if (this.FindControl<ListBox>("TbList") is not { } tb || !tb.IsEffectivelyVisible) return;
                // Do not steal focus from a text box that holds it.
                if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox) return;
                if (tb.SelectedIndex < 0 && tb.ItemCount > 0) tb.SelectedIndex = 0;
                tb.Focus();
            }, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Drills down on a list and then restores its selection and focus. The index is read before
    /// the action because the drilldown can change or clear the selection; a negative index means
    /// nothing was selected and nothing is restored.
    /// </summary>
    private void Act(ListBox list, System.Action action)
    {
        var index = list.SelectedIndex;
        action();
        if (index < 0) return;
        // Posted at Background priority so the restore runs after the list has taken any new items
        // from the drilldown; the index is checked against ItemCount because the list may have
        // become shorter.
        Dispatcher.UIThread.Post(() =>
        {
            if (index < list.ItemCount) list.SelectedIndex = index;
            if (list.IsEffectivelyVisible) list.Focus();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// A tap on empty space or a scrollbar inside the list still reaches the list's handler, so the
    /// drilldown is only taken when the source lies inside a ListBoxItem.
    /// </summary>
    private static bool OnItem(TappedEventArgs e) =>
        e.Source is Visual v && v.FindAncestorOfType<ListBoxItem>(true) != null;

    private void OnTbTapped(object? sender, TappedEventArgs e)
    {
        if (sender is ListBox list && OnItem(e) &&
            list.SelectedItem is FinancialLineDisplayItem item && _vm is { } vm)
        {
            Act(list, () => vm.DrillDownCommand.Execute(item));
        }
    }

    private void OnTbKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter with any modifier is let through to other handlers.
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None) return;
        if (sender is ListBox list && list.SelectedItem is FinancialLineDisplayItem item && _vm is { } vm)
        {
            // Marked handled so the list does not act on the same Enter key as well.
            e.Handled = true;
            Act(list, () => vm.DrillDownCommand.Execute(item));
        }
    }

    private void OnTTapped(object? sender, TappedEventArgs e)
    {
        if (sender is ListBox list && OnItem(e) &&
            list.SelectedItem is TAccountLineItem item && _vm is { } vm)
        {
            Act(list, () => vm.DrillDownTAccountCommand.Execute(item));
        }
    }

    private void OnTKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None) return;
        if (sender is ListBox list && list.SelectedItem is TAccountLineItem item && _vm is { } vm)
        {
            e.Handled = true;
            Act(list, () => vm.DrillDownTAccountCommand.Execute(item));
        }
    }
}
