/*
 * Headless UI tests that drive the main window's dialogs, the ledger screen and the voucher types
 * screen through their real controls, against a signed-in session's server. SessionServices builds
 * a fresh MainWindowViewModel for each test from this session's client, settings and host.
 * MainWindowAsync shows that shell in a window, waits for the licence screen, then turns the shell
 * bars on. Clicks go through Click, which finds the one visible button with a caption, checks that
 * its command can run, runs it and pumps the dispatcher so bindings settle before the next
 * assertion. The exit test swaps the application lifetime for ExitRecorder, so shutdown requests
 * are counted instead of ending the run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Hotkeys;
using ElraTro.Desktop.Core.Session;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Host;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.Tests;

/// <summary>
/// The main window's dialogs, the ledger form and the voucher types screen, each drawn in a headless
/// window and worked through its controls against the session's server. The shell is the app's own
/// MainWindowViewModel, built from the app's services with this session's client and settings; its
/// licence check runs and locks as at start (its content stays the licence screen), and the tests
/// show the shell's bars as after a sign-in to reach the dialogs.
/// </summary>
public partial class ScreenJobTests
{
    /// <summary>The app's services, with this session's client, settings and server, and its own view models.</summary>
    private sealed class SessionServices : IServiceProvider
    {
        /// <summary>
        /// These are the instances this provider answers itself, ahead of the app's container. The
        /// shell is added once it is made.
        /// </summary>
        private readonly Dictionary<Type, object> _own = new();

        public SessionServices(Session s, HostFixture f)
        {
            // Registered as IServiceProvider so that anything built here which asks for a provider
            // resolves further services through this one.
            _own[typeof(IServiceProvider)] = this;
            _own[typeof(IElraTroClient)] = s.Client;
            _own[typeof(ISettingsStore)] = s.Settings;
            _own[typeof(IEmbeddedHostManager)] = f.Host;
            // Fresh instances per SessionServices, so a working date applied through this shell
            // belongs to this test's services.
            _own[typeof(IWorkingDateService)] = new WorkingDateService();
            _own[typeof(IHotkeyMenuManager)] = new HotkeyMenuManager();
        }

        /// <summary>
        /// The lookup order is: own instances first. Next, any concrete class in the view models'
        /// namespace is built new with ActivatorUtilities against this provider, so its
        /// dependencies also come from here. Anything else falls to App.Services. A view model
        /// asked for twice is built twice unless it is stored in _own, as the shell is.
        /// </summary>
        public object? GetService(Type type) =>
            _own.TryGetValue(type, out var own) ? own
            : type.Namespace == typeof(MainWindowViewModel).Namespace && type.IsClass && !type.IsAbstract
                ? ActivatorUtilities.CreateInstance(this, type)
                : App.Services!.GetService(type);

        public MainWindowViewModel Shell()
        {
            // Built through this provider, so the shell takes this session's client, settings and
            // host.
            var shell = ActivatorUtilities.CreateInstance<MainWindowViewModel>(this);
            // Stored so that view models which ask for MainWindowViewModel get this shell, not a
            // new one.
            _own[typeof(MainWindowViewModel)] = shell;
            return shell;
        }
    }

    /// <summary>The main window with a shell of its own, once the shell's start check has shown the licence screen.</summary>
    private async Task<(MainWindowViewModel Shell, MainWindow Window, SessionServices Services)> MainWindowAsync(Session s)
    {
        var services = new SessionServices(s, fixture);
        var shell = services.Shell();
        var window = new MainWindow { DataContext = shell };
        window.Show();
        // Polls up to 300 times at 100 ms, about 30 seconds. Queued dispatcher jobs run each round
        // so work the shell schedules on the UI thread is carried out under the headless runner.
        for (var i = 0; i < 300 && shell.CurrentContent is not LicenseViewModel; i++)
        {
            await Task.Delay(100);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.IsType<LicenseViewModel>(shell.CurrentContent);
        // The bars show as after a sign-in; the licence screen stays the content.
        shell.IsShellVisible = true;
        // Pumped so the visibility change reaches the bound controls before the caller searches
        // for them.
        Dispatcher.UIThread.RunJobs();
        return (shell, window, services);
    }

    /// <summary>Takes the bars down again (the window stays open: closing the last one would end the app).</summary>
    private static void CloseMainWindow(MainWindowViewModel shell, Window window)
    {
        shell.IsShellVisible = false;
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Single throws if no visible button under root, or more than one, has this caption, so
    /// captions must be unique among visible buttons. Equals compares Content as an object, so only
    /// string content equal to the caption matches.
    /// </summary>
    private static Button ButtonOf(Control root, string content) =>
        root.GetSelfAndVisualDescendants().OfType<Button>().Single(b => b.IsEffectivelyVisible && Equals(b.Content, content));

    private static void Click(Control root, string content)
    {
        var button = ButtonOf(root, content);
        // Checks both the control's enabled state and the command's CanExecute. A disabled button
        // fails the test with its caption as the message instead of doing nothing.
        Assert.True(button.IsEffectivelyEnabled && button.Command!.CanExecute(button.CommandParameter), content);
        // Runs the bound command directly rather than raising pointer input.
        button.Command.Execute(button.CommandParameter);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Searches descendants only, not root itself, unlike ButtonOf, which includes root.
    /// </summary>
    private static Control Panel(Control root, string name) =>
        root.GetVisualDescendants().OfType<Control>().Single(c => c.Name == name);

    [AvaloniaFact]
    public async Task The_change_database_warning_continues_to_the_setup_wizard()
    {
        var s = await SignedIn();
        var (shell, window, _) = await MainWindowAsync(s);
        try
        {
            // Kept so the wizard's Cancel can be checked to return to this same content object.
            var from = shell.CurrentContent;
            shell.ChangeDatabaseConnectionCommand.Execute(null);
            // Lets the warning panel appear before it is looked up by name.
            Dispatcher.UIThread.RunJobs();
            var warning = Panel(window, "ChangeDatabaseWarningPanel");
            Assert.True(warning.IsEffectivelyVisible);

            Click(warning, "Continue");

            Assert.False(warning.IsEffectivelyVisible);
            Assert.Same(shell.SetupWizard, shell.CurrentContent);
            // The wizard reached this way is flagged with IsChangingDatabase.
            Assert.True(shell.SetupWizard.IsChangingDatabase);
            Assert.Single(window.GetVisualDescendants().OfType<SetupWizardView>());

            // The wizard's Cancel returns to the screen it was opened from.
            Click(window.GetVisualDescendants().OfType<SetupWizardView>().Single(), "Cancel");
            Assert.Same(from, shell.CurrentContent);
        }
        finally
        {
            CloseMainWindow(shell, window);
        }
    }
}

public partial class ScreenJobTests
{
    /// <summary>
    /// The app's own shell from App.Services, handed to screens that are built by hand rather than
    /// through SessionServices.
    /// </summary>
    private static MainWindowViewModel AppShell => App.Services!.GetRequiredService<MainWindowViewModel>();

    /// <summary>
    /// A typed form of Panel. Single demands exactly one control of that type with that name.
    /// </summary>
    private static T Named<T>(Control root, string name) where T : Control =>
        root.GetVisualDescendants().OfType<T>().Single(c => c.Name == name);

    [AvaloniaFact]
    public async Task The_exit_dialog_closes_the_app_with_and_without_a_backup()
    {
        var s = await SignedIn();
        // Process-wide configuration keys, double underscore being the section separator, pointing
        // the provider and default connection at the session's PostgreSQL database before any
        // backup runs.
        Environment.SetEnvironmentVariable("Database__Provider", "PostgreSQL");
        Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", fixture.Connection);
        // The app's lifetime is swapped for one that counts shutdowns (Application takes no new one once
        // set up, so its field is written, as TestAppBuilder hands the builder its lifetime).
        var field = typeof(Application).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .Single(f => f.FieldType == typeof(IApplicationLifetime));
        // The previous lifetime is kept so finally can put it back. Until then, shutdown calls
        // made through the lifetime interface reach ExitRecorder.
        var app = Application.Current!;
        var lifetime = app.ApplicationLifetime;
        var exits = new ExitRecorder();
        field.SetValue(app, exits);
        try
        {
            // Closing the window asks first; "Back up & close" backs the company data up, then closes.
            var (shell, window, _) = await MainWindowAsync(s);
            window.Close();
            // Lets the close request be handled, so the exit panel shows on the still-open window
            // before it is looked up.
            Dispatcher.UIThread.RunJobs();
            var exit = Panel(window, "ExitPanel");
            Assert.True(exit.IsEffectivelyVisible);
            Click(exit, "Back up & close (Enter)");
            // The first counted shutdown, which comes after the backup.
            await Shown(() => exits.Shutdowns == 1);
            // LastBackupFile holds the dump's path. The file must exist and be non-empty, and its
            // name must start with the database name from the session's connection string.
            var dump = s.Settings.Get<string>("LastBackupFile");
            Assert.True(File.Exists(dump) && new FileInfo(dump!).Length > 0, dump);
            Assert.StartsWith(new Npgsql.NpgsqlConnectionStringBuilder(fixture.Connection).Database!, Path.GetFileName(dump));
            CloseMainWindow(shell, window);

            // The skip button (its caption counts down to the backup) closes without one.
            (shell, window, _) = await MainWindowAsync(s);
            window.Close();
            Dispatcher.UIThread.RunJobs();
            // Found by its command, not its caption, because the caption keeps changing as it
            // counts down.
            var skip = Panel(window, "ExitPanel").GetVisualDescendants().OfType<Button>().Single(b => b.Command == shell.ExitWithoutBackupCommand);
            Assert.StartsWith("Backing up and closing in", (string)skip.Content!);
            // Clicked with the caption just read. ButtonOf matches it only if the countdown has
            // not changed the caption in between.
            Click(skip, (string)skip.Content!);
            await Shown(() => exits.Shutdowns == 2);
            // The recorded path is still the first dump, so no second backup was made.
            Assert.Equal(dump, s.Settings.Get<string>("LastBackupFile"));
            // Skipping also writes BackupOnExit as false. The default of true in Get makes the
            // check fail if the key was never written.
            Assert.False(s.Settings.Get("BackupOnExit", true));
            CloseMainWindow(shell, window);
        }
        finally
        {
            // Runs even when an assertion fails, so later tests get the original lifetime back.
            field.SetValue(app, lifetime);
            exits.Dispose();
        }
    }

    [AvaloniaFact]
    public async Task The_working_date_set_to_the_first_dates_a_saved_voucher()
    {
        var s = await SignedIn();
        // Two ledgers for the journal's two sides: an expense debited and a creditor credited.
        var rent = await Ledger(s, "Working Date Rent", "Indirect Expenses");
        var landlord = await Ledger(s, "Working Date Landlord", "Sundry Creditors");
        var (shell, window, services) = await MainWindowAsync(s);
        try
        {
            // Ctrl+D opens the working date; the 1st is picked and applied.
            window.KeyPress(Key.D, RawInputModifiers.Control, PhysicalKey.D, "d");
            Dispatcher.UIThread.RunJobs();
            var panel = Panel(window, "WorkingDatePanel");
            Assert.True(panel.IsEffectivelyVisible);
            // The picker gets TrialDay at midnight. The DateTimeOffset constructor takes the
            // offset from the local time zone.
            Named<DatePicker>(panel, "WorkingDatePicker").SelectedDate = new DateTimeOffset(TrialDay.ToDateTime(TimeOnly.MinValue));
            Click(panel, "Apply (Enter)");
            Assert.False(panel.IsEffectivelyVisible);
            // Invariant culture keeps day and month abbreviations the same on any machine, so the
            // text matches what the shell is expected to show.
            var shown = TrialDay.ToString("ddd, dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
            Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == shown && t.IsEffectivelyVisible);

            // A new voucher takes the working date.
            var voucher = services.GetRequiredService<VoucherEntryViewModel>();
            await voucher.InitializeNewVoucherAsync(BranoRel.Domain.Enums.VoucherCategory.Journal);
            while (voucher.Lines.Count < 2) voucher.AddLine();
            (voucher.Lines[0].Ledger, voucher.Lines[0].Side, voucher.Lines[0].Amount) = (rent, BranoRel.Domain.Enums.BalanceType.Debit, 1200);
            (voucher.Lines[1].Ledger, voucher.Lines[1].Side, voucher.Lines[1].Amount) = (landlord, BranoRel.Domain.Enums.BalanceType.Credit, 1200);
            // Both lines carry 1200, debit against credit, so the two sides match. ErrorMessage
            // must stay null and LastSavedId must be set.
            await voucher.SaveAsync();
            Assert.Null(voucher.ErrorMessage);
            var saved = await s.Client.Vouchers.GetByIdAsync(s.CompanyId, Assert.NotNull(voucher.LastSavedId));
            // VoucherDate is converted to a DateTime and back, so only the calendar day is
            // compared.
            Assert.Equal(TrialDay, DateOnly.FromDateTime(saved!.VoucherDate.ToDateTime(TimeOnly.MinValue)));
        }
        finally
        {
            CloseMainWindow(shell, window);
        }
    }

    [AvaloniaFact]
    public async Task A_ledger_made_on_the_ledgers_screen_is_altered_from_its_list()
    {
        var s = await SignedIn();
        // The screen is built by hand with the session's client and settings and the app's shell,
        // outside MainWindowAsync.
        var vm = new LedgersViewModel(s.Client, s.Settings, AppShell);
        var w = Draw(new LedgersView { DataContext = vm });
        Click(w, "Refresh");
        // Waits until loading ends with groups present, since the form's group picker is filled
        // from them.
        await Shown(() => !vm.IsLoading && vm.Groups.Count > 0);

        Click(w, "+ Create Ledger (Alt+C)");
        Named<TextBox>(w, "LedgerNameBox").Text = "Form Traders";
        var group = Named<ElraTro.Desktop.App.Controls.SearchComboBox>(w, "LedgerGroupBox");
        // Picked from the control's own ItemsSource, so the selection is an instance the picker
        // already holds.
        group.SelectedItem = group.ItemsSource!.Cast<BranoRel.Application.Features.AccountGroups.Dtos.AccountGroupDto>().Single(g => g.Name == "Sundry Debtors");
        Named<TextBox>(w, "OpeningBalanceBox").Text = "5000";
        Named<ComboBox>(w, "BalanceTypeBox").SelectedItem = BranoRel.Domain.Enums.BalanceType.Debit;
        Dispatcher.UIThread.RunJobs();
        Named<TextBox>(w, "GstinBox").Text = "29ABCDE1234F1Z5";
        Named<TextBox>(w, "AddressBox").Text = "12 MG Road, Bengaluru";
        Click(w, "✓ Save Ledger");
        await Shown(() => !vm.IsLoading && !vm.IsCreateMode);

        // Read from the server rather than the view model, so the assertions check what was
        // stored. Single fails if the name is absent or repeated.
        async Task<BranoRel.Application.Features.Ledgers.Dtos.LedgerDto> ReadBack() =>
            (await s.Client.Ledgers.GetAllAsync(s.CompanyId, 1, 100000)).Items.Single(l => l.Name == "Form Traders");
        var made = await ReadBack();
        // State was never typed on the form, yet the read-back expects one, so it is filled in
        // when the ledger is saved.
        Assert.Equal(("Sundry Debtors", 5000m, BranoRel.Domain.Enums.BalanceType.Debit, "29ABCDE1234F1Z5", "12 MG Road, Bengaluru", "Karnataka"),
            (made.AccountGroupName, made.OpeningBalance, made.OpeningBalanceType, made.Gstin, made.Address, made.State));

        // Picked in the list and altered.
        w.GetVisualDescendants().OfType<DataGrid>().Single().SelectedItem = vm.Ledgers.Single(l => l.Id == made.Id);
        Click(w, "Edit Ledger");
        // The edit form loads the stored address before it is changed.
        Assert.Equal("12 MG Road, Bengaluru", Named<TextBox>(w, "AddressBox").Text);
        Named<TextBox>(w, "AddressBox").Text = "14 Brigade Road, Bengaluru";
        Named<TextBox>(w, "OpeningBalanceBox").Text = "6500";
        Click(w, "✓ Save Ledger");
        await Shown(() => !vm.IsLoading && !vm.IsCreateMode);

        var altered = await ReadBack();
        // The same Id shows this was an update, not a second ledger. The untouched GSTIN must
        // survive the edit.
        Assert.Equal((made.Id, 6500m, "14 Brigade Road, Bengaluru", "29ABCDE1234F1Z5"), (altered.Id, altered.OpeningBalance, altered.Address, altered.Gstin));
    }

    [AvaloniaFact]
    public async Task A_ledger_saved_with_no_name_is_refused_with_its_message()
    {
        var s = await SignedIn();
        var vm = new LedgersViewModel(s.Client, s.Settings, AppShell);
        var w = Draw(new LedgersView { DataContext = vm });
        Click(w, "Refresh");
        await Shown(() => !vm.IsLoading && vm.Groups.Count > 0);
        // Counted first, so the unchanged count afterwards shows nothing was saved.
        var before = (await s.Client.Ledgers.GetAllAsync(s.CompanyId, 1, 100000)).Items.Count;

        Click(w, "+ Create Ledger (Alt+C)");
        // Saved with the name left blank.
        Click(w, "✓ Save Ledger");
        await Shown(() => !vm.IsLoading);

        // The refusal appears as visible text in the view rather than as an exception.
        Assert.Contains(w.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Ledger name is required." && t.IsEffectivelyVisible);
        Assert.Equal(before, (await s.Client.Ledgers.GetAllAsync(s.CompanyId, 1, 100000)).Items.Count);
    }

    /// <summary>The voucher types screen, drawn wide and refreshed until its list is in.</summary>
    private async Task<(Session Session, VoucherTypesViewModel Vm, Window Window)> VoucherTypesScreen()
    {
        var s = await SignedIn();
        var vm = new VoucherTypesViewModel(s.Client, s.Settings, AppShell);
        var w = Draw(new VoucherTypesView { DataContext = vm });
        w.Width = 1600;
        Click(w, "Refresh");
        await Shown(() => !vm.IsLoading && vm.VoucherTypes.Count > 0);
        return (s, vm, w);
    }

    [AvaloniaFact]
    public async Task A_purchase_voucher_type_is_made_altered_set_default_and_deleted()
    {
        var (s, vm, w) = await VoucherTypesScreen();
        // SingleOrDefault yields null once the type is deleted, which the last assertion relies
        // on.
        async Task<BranoRel.Application.Features.Vouchers.Dtos.VoucherTypeDto?> ReadBack() =>
            (await s.Client.VoucherTypes.GetAllAsync(s.CompanyId)).SingleOrDefault(t => t.Name == "Purchase Bills");

        Click(w, "+ New Voucher Type");
        var baseType = Named<ComboBox>(w, "BaseTypeBox");
        // The base type is chosen from the combo box's own option items by their Value.
        baseType.SelectedItem = baseType.Items.Cast<PredefinedBaseTypeOption>().Single(b => b.Value == "Purchase");
        Named<TextBox>(w, "VoucherTypeNameBox").Text = "Purchase Bills";
        Named<TextBox>(w, "PrefixBox").Text = "PB/";
        Click(w, "✓ Save");
        await Shown(() => !vm.IsLoading && !vm.IsFormOpen);
        var made = Assert.IsType<BranoRel.Application.Features.Vouchers.Dtos.VoucherTypeDto>(await ReadBack());
        // A new type on the Purchase base takes the Purchase category and is not the default until
        // made so.
        Assert.Equal((BranoRel.Domain.Enums.VoucherCategory.Purchase, "PB/", false), (made.Category, made.Prefix, made.IsDefault));

        // Its row, found by the search, is altered, set default and deleted.
        w.GetVisualDescendants().OfType<TextBox>().Single(t => t.Watermark?.StartsWith("Search by name") == true).Text = "Purchase Bills";
        Dispatcher.UIThread.RunJobs();
        Click(w, "✏ Alter");
        Named<TextBox>(w, "SuffixBox").Text = "/26";
        Click(w, "✓ Save");
        await Shown(() => !vm.IsLoading && !vm.IsFormOpen);
        // Altering keeps the prefix and adds the suffix.
        Assert.Equal(("PB/", "/26"), ((await ReadBack())!.Prefix, (await ReadBack())!.Suffix));

        Click(w, "★ Default");
        await Shown(() => !vm.IsLoading);
        Assert.True((await ReadBack())!.IsDefault);

        // Found by caption like the others, then pressed with ClickAt instead of running its
        // command.
        ClickAt(w, ButtonOf(w, "✕"));
        // Waits until no listed row carries the name before asking the server.
        await Shown(() => !vm.IsLoading && vm.VoucherTypes.All(t => t.Name != "Purchase Bills"));
        Assert.Null(await ReadBack());
    }

    [AvaloniaFact]
    public async Task Altering_the_sales_type_then_making_a_pos_counter_shows_each_form_its_own_fields()
    {
        var (_, vm, w) = await VoucherTypesScreen();
        // A local function, so each call searches the visual tree as it is after the form changes.
        CheckBox PosToggle() => w.GetVisualDescendants().OfType<CheckBox>().Single(c => Equals(c.Content, "Use as a POS billing counter"));

        // The built-in Sales type: its name is fixed and it offers no POS toggle.
        vm.OpenEdit(vm.VoucherTypes.First(t => t.IsSystemDefined && t.Category == BranoRel.Domain.Enums.VoucherCategory.Sales));
        Dispatcher.UIThread.RunJobs();
        Assert.False(Named<TextBox>(w, "VoucherTypeNameBox").IsEffectivelyEnabled);
        Assert.False(PosToggle().IsEffectivelyVisible);

        // Closed, then a POS counter made: a new name is typed and the toggle shows, on.
        Click(w, "Cancel");
        Click(w, "+ POS Counter");
        Assert.True(Named<TextBox>(w, "VoucherTypeNameBox").IsEffectivelyEnabled);
        Assert.True(PosToggle().IsEffectivelyVisible);
        Assert.True(PosToggle().IsChecked);
    }

    /// <summary>The app's lifetime, counting shutdowns, so a test can close the app without ending the test run.</summary>
    private sealed class ExitRecorder : ClassicDesktopStyleApplicationLifetime, IControlledApplicationLifetime
    {
        /// <summary>
        /// OnExplicitShutdown keeps window closes from ending the lifetime, so only explicit
        /// Shutdown calls matter.
        /// </summary>
        public ExitRecorder() => ShutdownMode = ShutdownMode.OnExplicitShutdown;

        public int Shutdowns { get; private set; }

        /// <summary>
        /// Because IControlledApplicationLifetime is listed again on this class, this explicit
        /// member replaces the base class's Shutdown for calls made through the interface. It only
        /// counts and does not stop anything.
        /// </summary>
        void IControlledApplicationLifetime.Shutdown(int exitCode) => Shutdowns++;
    }
}
