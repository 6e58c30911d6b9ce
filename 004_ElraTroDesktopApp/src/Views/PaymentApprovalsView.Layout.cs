/*
 * Builds the whole payment approvals screen in code. The constructor calls BuildLayout, which
 * places a header, two message banners and a four-tab TabControl in a three-row root grid. Each
 * tab comes from its own Build…Tab method, and small static helpers (AppBrush, Card,
 * MessageBanner, Label, DatePicker, CommandButton) supply the repeated pieces. Every binding is a
 * bare property path with no source, so all data and every button's command come from the
 * DataContext the view is given; none is set here. The propose and queue tabs register their main
 * grids in one NameScope, which BuildLayout creates, attaches to the view and completes only after
 * both tabs are built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;
using BranoRel.Application.Features.PaymentApprovals.Dtos;

namespace ElraTro.Desktop.App.Views;

public partial class PaymentApprovalsView : UserControl
{
    /// <summary>
    /// Calls BuildLayout directly, with no markup to load, so every control and binding on the
    /// screen is created there.
    /// </summary>
    public PaymentApprovalsView()
    {
        BuildLayout();
    }

    /// <summary>
    /// Assembles the root layout and wires the tabs. The NameScope is created first and passed down
    /// so the propose and queue tabs can register their grids. It is attached to the view and
    /// completed only at the end, after both tabs have added their names.
    /// </summary>
    private void BuildLayout()
    {
        var nameScope = new NameScope();

        // Rows are header (Auto), banners (Auto) and tabs (*). The tab control takes whatever
        // height is left, so the grids inside it can stretch and scroll.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        // Content is set before the grid is filled. Children added later still appear, because
        // root is the same object placed here. The Border supplies the page background and the
        // 24-unit padding around everything.
        Content = new Border
        {
            Background = AppBrush("SurfaceSoft"),
            Padding = new Thickness(24),
            Child = root
        };

        // Header: back button, title and busy indicator
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 0, 0, 10)
        };
        Grid.SetRow(header, 0);

        // Bound to BackCommand. The smaller padding and the right margin keep it compact beside
        // the title.
        var backButton = CommandButton("← Back", "BackCommand", "secondary");
        backButton.Padding = new Thickness(8, 4);
        backButton.Margin = new Thickness(0, 0, 12, 0);
        Grid.SetColumn(backButton, 0);
        header.Children.Add(backButton);

        // Column 1 is star-sized, so the title block takes all the width the back button and busy
        // bar leave, and the subtitle wraps inside it.
        var titles = new StackPanel { Spacing = 2 };
        Grid.SetColumn(titles, 1);
        titles.Children.Add(new TextBlock { Text = "Payment Approvals", Classes = { "h1" } });
        titles.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "Maker proposes payments to creditors; a checker approves (posts the Payment voucher) or rejects",
            Classes = { "subtitle" }
        });
        header.Children.Add(titles);

        // An indeterminate bar has no value to track and only animates, so its visibility alone
        // signals work in progress.
        var busy = new ProgressBar
        {
            IsIndeterminate = true,
            Width = 120,
            Height = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(busy, 2);
        // Hidden whenever IsBusy is false, so the bar shows only while the view model reports
        // work.
        busy.Bind(Visual.IsVisibleProperty, new Binding("IsBusy"));
        header.Children.Add(busy);
        root.Children.Add(header);

        // Error and status banners
        var messages = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 8) };
        Grid.SetRow(messages, 1);
        // Each banner hides itself when its message is null or empty. Both, one or neither can
        // show at once, with the error placed above the status.
        messages.Children.Add(MessageBanner("ErrorMessage", "DangerSoft", "DangerDeep"));
        messages.Children.Add(MessageBanner("StatusMessage", "MoneySoft", "MoneyDeep"));
        root.Children.Add(messages);

        var tabs = new TabControl();
        Grid.SetRow(tabs, 2);
        // The selected tab is bound to SelectedTab, so the view model can switch tabs, for
        // example to show the queue after a submit.
        tabs.Bind(TabControl.SelectedIndexProperty, new Binding("SelectedTab"));
        // Tab order sets the index: 0 Propose, 1 Queue, 2 My Proposals, 3 Settings. Reordering
        // these calls changes what each SelectedTab value opens.
        tabs.Items.Add(new TabItem { Header = "Propose Payment", Content = BuildProposeTab(nameScope) });
        tabs.Items.Add(new TabItem { Header = "Approval Queue", Content = BuildQueueTab(nameScope) });
        tabs.Items.Add(new TabItem { Header = "My Proposals", Content = BuildMyProposalsTab() });
        tabs.Items.Add(new TabItem { Header = "Settings", Content = BuildSettingsTab() });
        root.Children.Add(tabs);

        // The scope is attached to the view and then completed last. A completed NameScope accepts
        // no further registrations, and by this point both tab builders have already registered
        // their grids.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Builds the maker's tab. Its rows are dates (0), the funds card (1), the funds-versus-payable
    /// summary (2), the creditors card (3, star, so it takes the spare height), the bills card (4)
    /// and the narration with submit (5). The creditors grid is registered under
    /// ProposeCreditorsGrid in the shared scope.
    /// </summary>
    private static Control BuildProposeTab(NameScope nameScope)
    {
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto,Auto"),
            Margin = new Thickness(0, 8, 0, 0)
        };

        // Dates and refresh
        var dates = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        Grid.SetRow(dates, 0);
        dates.Children.Add(Label("Balances as of"));
        // The second argument only sets the picker's right margin: 16 here, 12 in the bills
        // toolbar.
        dates.Children.Add(DatePicker("AsOfDate", 16));
        dates.Children.Add(Label("Payment date"));
        dates.Children.Add(DatePicker("PaymentDate", 16));
        // Same Refresh label as on the queue and My Proposals tabs, but this one is bound to
        // LoadWorkspaceCommand.
        dates.Children.Add(CommandButton("Refresh", "LoadWorkspaceCommand", "secondary"));
        grid.Children.Add(dates);

        // Funds to pay from
        var fundsCard = Card();
        Grid.SetRow(fundsCard, 1);
        fundsCard.Margin = new Thickness(0, 0, 0, 8);
        // Order matters in a DockPanel: the header is docked Top and added first, and the grid,
        // added last, fills the remaining space.
        var fundsDock = new DockPanel();
        var fundsHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(10, 8, 10, 4)
        };
        DockPanel.SetDock(fundsHeader, Dock.Top);
        fundsHeader.Children.Add(new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Inlines = new InlineCollection
            {
                new Run("Pay from - tick one or more cash / bank accounts (funds are combined in this order)")
            }
        });
        var useAllFunds = CommandButton("Use all funds", "SelectAllFundsCommand", "ghost");
        Grid.SetColumn(useAllFunds, 1);
        fundsHeader.Children.Add(useAllFunds);
        fundsDock.Children.Add(fundsHeader);

        // MaxHeight 190 caps the funds list so the creditors card keeps room, and extra rows
        // scroll inside the grid. With sorting off, users cannot reorder the rows, so they stay in
        // the item order of Funds, the order the header text says funds are combined in.
        var fundsGrid = new ErpGrid
        {
            AutoGenerateColumns = false,
            GridId = "ProposeFunds",
            MaxHeight = 190,
            CanUserSortColumns = false
        };
        // Each item in Funds needs IsSelected, Group, Fund and UseAmount for the columns below. A
        // path the item lacks leaves that cell empty rather than throwing.
        fundsGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("Funds"));
        // Editable: ticking the box writes IsSelected back to the row item.
        fundsGrid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "Use",
            Binding = new Binding("IsSelected"),
            Width = new DataGridLength(56)
        });
        // Star widths split the space left after the fixed columns: ledger takes 2 parts and group
        // 1. With 600 units left, ledger gets 400 and group 200.
        fundsGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Cash / Bank Ledger",
            Width = new DataGridLength(2, DataGridLengthUnitType.Star),
            CellTemplate = new FuncDataTemplate<object>((_, _) => CellTemplates.BuildFundNameCell(null!))
        });
        fundsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Group",
            Binding = new Binding("Group"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            IsReadOnly = true
        });
        // Template lambdas here ignore their item argument and just build a control. That control
        // receives the row item through its inherited DataContext and binds by path from there.
        fundsGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Balance",
            Width = new DataGridLength(140),
            CellStyleClasses = { "num" },
            CellTemplate = new FuncDataTemplate<object>((_, _) => CellTemplates.BuildBalanceCell())
        });
        // Read-only value from the nested Fund object, formatted N2, so 25000 shows as 25,000.00.
        fundsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Available for Payment",
            Binding = new Binding("Fund.AvailableForPayment") { StringFormat = "{0:N2}" },
            Width = new DataGridLength(160),
            IsReadOnly = true,
            FontWeight = FontWeight.Bold,
            CellStyleClasses = { "num" }
        });
        // The funds grid's only editable amount. It has no StringFormat, so the user edits the raw
        // number and the typed value is written back to UseAmount.
        fundsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Use (₹)",
            Binding = new Binding("UseAmount"),
            Width = new DataGridLength(140),
            CellStyleClasses = { "num" }
        });
        fundsDock.Children.Add(fundsGrid);
        fundsCard.Child = fundsDock;
        grid.Children.Add(fundsCard);

        // Funds versus payable summary
        var summary = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8),
            Margin = new Thickness(0, 0, 0, 8),
            BorderThickness = new Thickness(1)
        };
        Grid.SetRow(summary, 2);
        // Background and border both follow IsOverAllocated through the same converter pair, so
        // the card's look changes when payable exceeds the selected funds.
        summary.Bind(Border.BackgroundProperty, new Binding("IsOverAllocated") { Converter = PaymentConverters.WarnBg });
        summary.Bind(Border.BorderBrushProperty, new Binding("IsOverAllocated") { Converter = PaymentConverters.WarnBorder });
        var summaryPanel = new StackPanel { Spacing = 2 };
        var summaryText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
        summaryText.Bind(TextBlock.TextProperty, new Binding("AllocationText"));
        summaryPanel.Children.Add(summaryText);
        var totalAvailable = new Run();
        // OneWay keeps the formatted text from being written back into the numeric property. As an
        // example of the format, 1234.5 shows as ₹1,234.50.
        totalAvailable.Bind(Run.TextProperty, new Binding("TotalAvailableFunds") { Mode = BindingMode.OneWay, StringFormat = "₹{0:N2}" });
        var totalPayable = new Run();
        totalPayable.Bind(Run.TextProperty, new Binding("TotalCreditors") { Mode = BindingMode.OneWay, StringFormat = "₹{0:N2}" });
        // The caption mixes fixed Runs with the two bound Runs, so only the numbers change as
        // totals update.
        summaryPanel.Children.Add(new TextBlock
        {
            Classes = { "caption" },
            Inlines = new InlineCollection
            {
                new Run("All funds available: "),
                totalAvailable,
                new Run("   ·   Total payable to creditors: "),
                totalPayable
            }
        });
        summary.Child = summaryPanel;
        grid.Children.Add(summary);

        // Creditors
        var creditorsCard = Card();
        Grid.SetRow(creditorsCard, 3);
        var creditorsDock = new DockPanel();
        // A WrapPanel lets the title, search box and buttons flow onto a second line when the
        // window is narrow.
        var creditorsToolbar = new WrapPanel { Margin = new Thickness(10, 8, 10, 4) };
        DockPanel.SetDock(creditorsToolbar, Dock.Top);
        creditorsToolbar.Children.Add(new TextBlock
        {
            Text = "Creditors - Cr balance outstanding",
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0)
        });
        var search = new TextBox
        {
            Watermark = "Search ledger...",
            Width = 240,
            Margin = new Thickness(0, 0, 10, 0)
        };
        // The text only goes to Search. The grid below shows whatever Creditors holds, and this
        // view does no filtering of its own.
        search.Bind(TextBox.TextProperty, new Binding("Search"));
        creditorsToolbar.Children.Add(search);
        var autoFill = CommandButton("Auto-fill from funds (oldest first)", "AutoAllocateCommand", "secondary");
        autoFill.Margin = new Thickness(0, 0, 6, 0);
        creditorsToolbar.Children.Add(autoFill);
        // "Tick all shown" works on the rows left by Search, not on every creditor.
        var tickAll = CommandButton("Tick all shown", "SelectAllCreditorsCommand", "ghost");
        tickAll.Margin = new Thickness(0, 0, 6, 0);
        creditorsToolbar.Children.Add(tickAll);
        var clear = CommandButton("Clear", "ClearCreditorsCommand", "ghost");
        clear.Margin = new Thickness(0, 0, 6, 0);
        creditorsToolbar.Children.Add(clear);
        // Created before the grid exists; its Target is set once the grid has been built.
        var creditorsColumns = new GridColumnsButton();
        creditorsToolbar.Children.Add(creditorsColumns);
        creditorsDock.Children.Add(creditorsToolbar);

        // The Name set here and the key registered in the scope below are the same string. GridId
        // is a separate value given to ErpGrid.
        var creditorsGrid = new ErpGrid
        {
            Name = "ProposeCreditorsGrid",
            AutoGenerateColumns = false,
            GridId = "ProposeCreditors"
        };
        // Registering before BuildLayout completes the scope is what makes this name findable
        // through the view's NameScope.
        nameScope.Register("ProposeCreditorsGrid", creditorsGrid);
        // SetValue passes the grid instance itself, so the columns button targets exactly this
        // grid.
        creditorsColumns.SetValue(GridColumnsButton.TargetProperty, creditorsGrid);
        creditorsGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("Creditors"));
        // Of the bound text and check columns, only Pay and Amount to Pay are editable. Pay writes
        // IsSelected, as in the funds grid.
        creditorsGrid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "Pay",
            Binding = new Binding("IsSelected"),
            Width = new DataGridLength(52)
        });
        creditorsGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Ledger",
            Width = new DataGridLength(2, DataGridLengthUnitType.Star),
            CellTemplate = new FuncDataTemplate<object>((_, _) => CellTemplates.BuildCreditorCell())
        });
        creditorsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Group",
            Binding = new Binding("Group"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            IsReadOnly = true
        });
        // Balance and bill count come from the nested Creditor object of each row. N2 turns
        // 98765.4 into 98,765.40.
        creditorsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Balance (Cr)",
            Binding = new Binding("Creditor.TotalPending") { StringFormat = "{0:N2}" },
            Width = new DataGridLength(130),
            IsReadOnly = true,
            CellStyleClasses = { "num" }
        });
        creditorsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Bills",
            Binding = new Binding("Creditor.BillCount"),
            Width = new DataGridLength(70),
            IsReadOnly = true
        });
        creditorsGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Age",
            Width = new DataGridLength(80),
            CellTemplate = new FuncDataTemplate<object>((_, _) => CellTemplates.BuildAgeCell())
        });
        creditorsGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Nearest Due",
            Width = new DataGridLength(120),
            CellTemplate = new FuncDataTemplate<object>((_, _) => CellTemplates.BuildDueCell())
        });
        // No StringFormat, so typing edits the raw value that is written back to Amount.
        creditorsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Amount to Pay (₹)",
            Binding = new Binding("Amount"),
            Width = new DataGridLength(150),
            CellStyleClasses = { "num" }
        });
        // A narrow, unheaded column whose content comes entirely from BuildFillCell.
        creditorsGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "",
            Width = new DataGridLength(70),
            CellTemplate = new FuncDataTemplate<object>((_, _) => CellTemplates.BuildFillCell())
        });
        creditorsDock.Children.Add(creditorsGrid);
        creditorsCard.Child = creditorsDock;
        grid.Children.Add(creditorsCard);

        // Outstanding bills of the selected creditor
        var billsCard = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(8),
            BorderBrush = AppBrush("BrandBlueLine"),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 8, 0, 0)
        };
        Grid.SetRow(billsCard, 4);
        // The bills card shows only while ShowBills is true; its row is Auto, so a hidden
        // card takes no space.
        billsCard.Bind(Visual.IsVisibleProperty, new Binding("ShowBills"));
        var billsDock = new DockPanel();
        var billsToolbar = new WrapPanel { Margin = new Thickness(10, 8, 10, 4) };
        DockPanel.SetDock(billsToolbar, Dock.Top);
        var billsCreditorName = new Run();
        // OneWay, because the name is only displayed through the nested BillsFor path and
        // must never be written back.
        billsCreditorName.Bind(Run.TextProperty, new Binding("BillsFor.Creditor.LedgerName") { Mode = BindingMode.OneWay });
        billsToolbar.Children.Add(new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0),
            Inlines = new InlineCollection
            {
                new Run("Outstanding Bills - "),
                billsCreditorName
            }
        });
        billsToolbar.Children.Add(Label("Bills on or before"));
        billsToolbar.Children.Add(DatePicker("BillsOnOrBefore", 12));
        billsToolbar.Children.Add(Label("Min. balance"));
        // Minimum 0 stops the spinner at zero, and each step adds or removes 1000. For example,
        // 2500 goes to 3500 or 1500, while 500 stepped down stops at 0. Values show with two
        // decimals.
        var minBalance = new NumericUpDown
        {
            Minimum = 0m,
            Increment = 1000m,
            FormatString = "N2",
            Width = 140,
            Margin = new Thickness(0, 0, 12, 0)
        };
        // Writes BillsMinBalance back as the user spins or types.
        minBalance.Bind(NumericUpDown.ValueProperty, new Binding("BillsMinBalance"));
        billsToolbar.Children.Add(minBalance);
        var clearFilters = CommandButton("Clear filters", "ClearBillFiltersCommand", "ghost");
        clearFilters.Margin = new Thickness(0, 0, 6, 0);
        billsToolbar.Children.Add(clearFilters);
        // Close only runs CloseBillsCommand. The card's visibility follows the ShowBills binding,
        // not this button.
        billsToolbar.Children.Add(CommandButton("Close", "CloseBillsCommand", "ghost"));
        billsDock.Children.Add(billsToolbar);

        var billsCaption = new TextBlock { Classes = { "caption" }, Margin = new Thickness(10, 4) };
        // Docked Bottom and added before the grid. A DockPanel fills the leftover space with its
        // last child, so the grid must come last and the caption must already be docked.
        DockPanel.SetDock(billsCaption, Dock.Bottom);
        billsCaption.Bind(TextBlock.TextProperty, new Binding("BillsTotalText"));
        billsDock.Children.Add(billsCaption);

        // Read-only and capped at 220 high, so a creditor with many bills scrolls inside the card
        // instead of growing the tab.
        var billsGrid = new ErpGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridId = "ProposeCreditorBills",
            MaxHeight = 220
        };
        billsGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("Bills"));
        billsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Bill Reference",
            Binding = new Binding("BillReference"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
        billsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Type",
            Binding = new Binding("RefType"),
            Width = new DataGridLength(110)
        });
        // Bill and due dates use dd-MMM-yyyy, the same pattern as the date pickers.
        billsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Bill Date",
            Binding = new Binding("BillDate") { StringFormat = "{0:dd-MMM-yyyy}" },
            Width = new DataGridLength(120)
        });
        billsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Age (Days)",
            Binding = new Binding("DaysOld"),
            Width = new DataGridLength(90)
        });
        billsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Due Date",
            Binding = new Binding("DueDate") { StringFormat = "{0:dd-MMM-yyyy}" },
            Width = new DataGridLength(120)
        });
        billsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Overdue (Days)",
            Binding = new Binding("OverdueDays"),
            Width = new DataGridLength(110)
        });
        billsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Original Amount",
            Binding = new Binding("OriginalAmount") { StringFormat = "{0:N2}" },
            Width = new DataGridLength(140),
            CellStyleClasses = { "num" }
        });
        // Bold, like Available for Payment on the funds grid, marking each bill's remaining
        // payable amount.
        billsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Balance Payable",
            Binding = new Binding("PendingAmount") { StringFormat = "{0:N2}" },
            Width = new DataGridLength(140),
            FontWeight = FontWeight.Bold,
            CellStyleClasses = { "num" }
        });
        billsDock.Children.Add(billsGrid);
        billsCard.Child = billsDock;
        grid.Children.Add(billsCard);

        // Narration and submit
        var submitRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 8, 0, 0)
        };
        Grid.SetRow(submitRow, 5);
        var narration = new TextBox
        {
            Watermark = "Narration (optional, applies to every payment in this batch)",
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(narration, 0);
        narration.Bind(TextBox.TextProperty, new Binding("Narration"));
        submitRow.Children.Add(narration);
        var submit = CommandButton("Send for approval", "SubmitProposalsCommand", "primary");
        Grid.SetColumn(submit, 1);
        submitRow.Children.Add(submit);
        grid.Children.Add(submitRow);

        return grid;
    }

    /// <summary>
    /// Builds the checker's tab: a status filter with refresh, the proposals grid registered as
    /// PaymentApprovalsViewGrid1, and a row holding remarks with the reject and approve buttons.
    /// </summary>
    private static Control BuildQueueTab(NameScope nameScope)
    {
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 8, 0, 0)
        };

        var filterBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 8)
        };
        Grid.SetRow(filterBar, 0);
        filterBar.Children.Add(new TextBlock { Text = "Show", VerticalAlignment = VerticalAlignment.Center });
        var statusFilter = new ComboBox { Width = 180 };
        // Options and selection are both bound: the list comes from StatusFilters, and the chosen
        // entry is written to QueueFilter.
        statusFilter.Bind(ItemsControl.ItemsSourceProperty, new Binding("StatusFilters"));
        statusFilter.Bind(ComboBox.SelectedItemProperty, new Binding("QueueFilter"));
        filterBar.Children.Add(statusFilter);
        filterBar.Children.Add(CommandButton("Refresh", "LoadQueueCommand", "secondary"));
        grid.Children.Add(filterBar);

        var card = Card();
        Grid.SetRow(card, 1);
        var dock = new DockPanel();
        // Right-aligned and docked Top above the grid; it targets the grid once the grid exists.
        var columnsButton = new GridColumnsButton
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 0, 4)
        };
        DockPanel.SetDock(columnsButton, Dock.Top);
        dock.Children.Add(columnsButton);

        // The whole grid is read-only, so decisions go through the buttons below, not through
        // editing cells.
        var proposalsGrid = new ErpGrid
        {
            Name = "PaymentApprovalsViewGrid1",
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridId = "PaymentApprovals"
        };
        nameScope.Register("PaymentApprovalsViewGrid1", proposalsGrid);
        columnsButton.SetValue(GridColumnsButton.TargetProperty, proposalsGrid);
        proposalsGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("Proposals"));
        // DataGrid.SelectedItem binds two ways by default. Clicking a row sets SelectedProposal,
        // and setting SelectedProposal selects the row.
        proposalsGrid.Bind(DataGrid.SelectedItemProperty, new Binding("SelectedProposal"));
        // Star columns share what the fixed columns leave in the ratio 2 : 1.5 : 1.2 : 1.5. With
        // 620 units left, that gives 200, 150, 120 and 150.
        proposalsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Creditor",
            Binding = new Binding("PartyLedgerName"),
            Width = new DataGridLength(2, DataGridLengthUnitType.Star)
        });
        proposalsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Pay from",
            Binding = new Binding("PayFromLedgerName"),
            Width = new DataGridLength(1.5, DataGridLengthUnitType.Star)
        });
        proposalsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Amount",
            Binding = new Binding("Amount") { StringFormat = "{0:N2}" },
            Width = new DataGridLength(110),
            CellStyleClasses = { "num" }
        });
        // No StringFormat, so this date uses its type's default text, unlike the dd-MMM-yyyy dates
        // in the bills grid.
        proposalsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Pay on",
            Binding = new Binding("ProposedPaymentDate"),
            Width = new DataGridLength(110)
        });
        proposalsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Status",
            Binding = new Binding("Status"),
            Width = new DataGridLength(130)
        });
        proposalsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Proposed by",
            Binding = new Binding("ProposedByUserName"),
            Width = new DataGridLength(1.2, DataGridLengthUnitType.Star)
        });
        proposalsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Voucher",
            Binding = new Binding("PostedVoucherNumber"),
            Width = new DataGridLength(110)
        });
        proposalsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Remarks",
            Binding = new Binding("DecisionRemarks"),
            Width = new DataGridLength(1.5, DataGridLengthUnitType.Star)
        });
        dock.Children.Add(proposalsGrid);
        card.Child = dock;
        grid.Children.Add(card);

        var decisionRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(0, 8, 0, 0)
        };
        Grid.SetRow(decisionRow, 2);
        // The watermark states the remarks rule, but the view does not check it and only binds the
        // text to DecisionText.
        var remarks = new TextBox
        {
            Watermark = "Remarks (required when rejecting)",
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(remarks, 0);
        remarks.Bind(TextBox.TextProperty, new Binding("DecisionText"));
        decisionRow.Children.Add(remarks);
        // No CommandParameter is set, so the reject and approve commands get nothing from the
        // view. They work from bound view model state such as SelectedProposal and DecisionText.
        var reject = CommandButton("Reject", "RejectCommand", "danger");
        Grid.SetColumn(reject, 1);
        reject.Margin = new Thickness(0, 0, 6, 0);
        decisionRow.Children.Add(reject);
        var approve = CommandButton("Approve and post payment", "ApproveCommand", "primary");
        Grid.SetColumn(approve, 2);
        decisionRow.Children.Add(approve);
        grid.Children.Add(decisionRow);

        return grid;
    }

    /// <summary>
    /// Lists the items of MyProposals as cards, each drawn by BuildProposalCard, with a refresh
    /// button above.
    /// </summary>
    private static Control BuildMyProposalsTab()
    {
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(0, 8, 0, 0)
        };

        var refresh = CommandButton("Refresh", "LoadMineCommand", "secondary");
        Grid.SetRow(refresh, 0);
        refresh.HorizontalAlignment = HorizontalAlignment.Left;
        refresh.Margin = new Thickness(0, 0, 0, 8);
        grid.Children.Add(refresh);

        var card = Card();
        Grid.SetRow(card, 1);
        // FuncDataTemplate<PaymentProposalDto> only matches items of that type. The lambda ignores
        // the item, and the card's controls take it from their inherited DataContext.
        var list = new ItemsControl
        {
            Margin = new Thickness(8),
            ItemTemplate = new FuncDataTemplate<PaymentProposalDto>((_, _) => BuildProposalCard())
        };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("MyProposals"));
        // ItemsControl has no scrolling of its own, so the ScrollViewer lets a long list scroll
        // inside the card.
        card.Child = new ScrollViewer { Content = list };
        grid.Children.Add(card);

        return grid;
    }

    /// <summary>
    /// Builds the settings tab: the on/off checkbox, explanatory text, the creditor group choices
    /// and a save button. Everything sits in one ScrollViewer, left-aligned and capped at 720 wide.
    /// </summary>
    private static Control BuildSettingsTab()
    {
        var panel = new StackPanel
        {
            Spacing = 12,
            Margin = new Thickness(0, 16, 0, 0),
            MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        var enabled = new CheckBox
        {
            Content = "Enable Payment Maker-Checker (require approval for payments)",
            FontWeight = FontWeight.SemiBold
        };
        // The checkbox writes straight to IsEnabled, but nothing is stored until
        // SaveSettingCommand runs.
        enabled.Bind(CheckBox.IsCheckedProperty, new Binding("IsEnabled"));
        panel.Children.Add(enabled);

        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = AppBrush("InkMuted"),
            Text = "When on, a maker proposes payments on the Propose Payment tab and a checker with the approval permission approves them, which posts the real Payment voucher."
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Payment Configuration",
            FontWeight = FontWeight.SemiBold,
            FontSize = 15,
            Margin = new Thickness(0, 8, 0, 0)
        });
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = AppBrush("InkMuted"),
            Text = "Account groups whose ledgers are listed as creditors on Propose Payment. None ticked = the default (all Debtor / Creditor-like groups). Shared with the web app."
        });

        // Each CreditorGroupChoice item is drawn by BuildCreditorGroupChoice, whose controls bind
        // to the item through DataContext.
        var groups = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<CreditorGroupChoice>((_, _) => BuildCreditorGroupChoice())
        };
        groups.Bind(ItemsControl.ItemsSourceProperty, new Binding("CreditorGroups"));
        // MaxHeight 320 with an inner ScrollViewer keeps a long group list from pushing the save
        // button far down. The outer ScrollViewer still scrolls the whole panel.
        panel.Children.Add(new Border
        {
            Background = Brushes.White,
            BorderBrush = AppBrush("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            MaxHeight = 320,
            Child = new ScrollViewer { Content = groups }
        });

        var save = CommandButton("Save settings", "SaveSettingCommand", "primary");
        save.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(save);

        return new ScrollViewer { Content = panel };
    }

    /// <summary>
    /// Looks the key up in the application's resources when a control is built. It returns null
    /// when there is no current application, the key is missing, or the resource is not a brush,
    /// and a null brush leaves that surface unpainted. The result is a fixed value rather than a
    /// dynamic resource, so later resource changes do not reach controls already built.
    /// </summary>
    private static IBrush? AppBrush(string key) =>
        Avalonia.Application.Current?.FindResource(key) as IBrush;

    /// <summary>
    /// Shared white, rounded, outlined container. Callers set its grid row, margin and child
    /// afterwards.
    /// </summary>
    private static Border Card() => new Border
    {
        Background = Brushes.White,
        CornerRadius = new CornerRadius(8),
        BorderBrush = AppBrush("Line"),
        BorderThickness = new Thickness(1)
    };

    /// <summary>
    /// Builds a banner whose visibility and text both come from messagePath. The two keys choose
    /// its background and text brushes.
    /// </summary>
    private static Border MessageBanner(string messagePath, string backgroundKey, string foregroundKey)
    {
        var banner = new Border
        {
            Background = AppBrush(backgroundKey),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8)
        };
        // IsNotNullOrEmpty turns the message into a bool, so an empty string hides the banner just
        // as null does.
        banner.Bind(Visual.IsVisibleProperty, new Binding(messagePath) { Converter = StringConverters.IsNotNullOrEmpty });
        var text = new TextBlock
        {
            Foreground = AppBrush(foregroundKey),
            TextWrapping = TextWrapping.Wrap
        };
        text.Bind(TextBlock.TextProperty, new Binding(messagePath));
        banner.Child = text;
        return banner;
    }

    /// <summary>
    /// Caption placed before an input: style class label, centred vertically, with a 6-unit gap to
    /// the control on its right.
    /// </summary>
    private static TextBlock Label(string text) => new TextBlock
    {
        Text = text,
        Classes = { "label" },
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 6, 0)
    };

    private static CalendarDatePicker DatePicker(string datePath, double rightMargin)
    {
        // The custom dd-MMM-yyyy format shows a two-digit day, a short month name and a four-digit
        // year, matching the bills grid's date columns.
        var picker = new CalendarDatePicker
        {
            SelectedDateFormat = CalendarDatePickerFormat.Custom,
            CustomDateFormatString = "dd-MMM-yyyy",
            Width = 140,
            Margin = new Thickness(0, 0, rightMargin, 0)
        };
        // SelectedDate is a nullable DateTime, so the bound value goes through
        // DateConverters.OffsetToDateTime.
        picker.Bind(CalendarDatePicker.SelectedDateProperty, new Binding(datePath) { Converter = DateConverters.OffsetToDateTime });
        return picker;
    }

    /// <summary>
    /// Creates a button wired only through its Command binding. While that command's CanExecute is
    /// false, Avalonia disables the button. styleClass picks the look: primary, secondary, ghost or
    /// danger in this view.
    /// </summary>
    private static Button CommandButton(string text, string commandPath, string styleClass)
    {
        var button = new Button { Content = text, Classes = { styleClass } };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }
}
