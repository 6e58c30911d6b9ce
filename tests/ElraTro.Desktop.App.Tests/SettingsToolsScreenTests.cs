/*
 * Drives company settings, data tools, cashier shifts, loyalty, the onboarding wizard and the
 * layout designer in headless windows, then reads back through the client what the server holds.
 * Most tests make a company of their own with OwnCompany, in a separate settings store, so their
 * changes stay off the signed-in session's company. Show draws a view. Box, After and Click find
 * visible text boxes by watermark, controls by the label before them, and buttons by caption. The
 * backup test answers the pickers with PickedPath through UsePickers and restores null in a
 * finally block. The designer tests open their pickers with Dialog and Pick, and find drawn
 * elements with Drawn.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Application.Features.Designer.Layouts;
using BranoRel.Application.Features.Loyalty.Dtos;
using BranoRel.Application.Features.Notifications.Dtos;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.Tests;

/// <summary>
/// Company settings, data tools, cashier shifts, loyalty settings, the onboarding wizard and the
/// layout designer, each drawn in a headless window and driven through its controls; what the
/// server then holds is read back through the client.
/// </summary>
public partial class ScreenJobTests
{
    /// <summary>A company of the test's own (the signed-in owner's), open in a settings store of its own.</summary>
    private static async Task<Session> OwnCompany(Session s, string name)
    {
        // The financial year begins on 1 April. From April onward that is this year's 1 April,
        // before it last year's, so a run in February gives 1 April of the previous year.
        var year = new DateOnly(DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1, 4, 1);
        var company = await s.Client.Companies.CreateAsync(new CreateCompanyCommand(name, year, year, true, false, false, false, false, false, false));
        // A fresh settings file in a temp directory keeps this company's active-company entries
        // apart from the signed-in session's store.
        var settings = new LocalSettingsStore(Path.Combine(Directory.CreateTempSubdirectory("elratro-own-").FullName, "settings.json"));
        settings.Set("ActiveCompanyId", company.Id);
        settings.Set("ActiveCompanyName", company.Name);
        return new Session(s.Client, settings, company.Id);
    }

    /// <summary>
    /// Draws the view in a 1366 × 900 window and runs pending jobs, so bindings and layout are done
    /// before controls are looked up.
    /// </summary>
    private static Window Show(Control view)
    {
        var window = new Window { Width = 1366, Height = 900, Content = view };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Lists only effectively visible controls of the type, so controls on unselected tabs or
    /// behind collapsed panels are skipped.
    /// </summary>
    private static IEnumerable<T> Shown<T>(Window w) where T : Control
        => w.GetVisualDescendants().OfType<T>().Where(c => c.IsEffectivelyVisible);

    /// <summary>
    /// Single: exactly one visible TextBox may carry the watermark, or the lookup throws.
    /// </summary>
    private static TextBox Box(Window w, string watermark) => Shown<TextBox>(w).Single(t => t.Watermark == watermark);

    /// <summary>The control of a type that follows its label in the label's panel.</summary>
    private static T After<T>(Window w, string label) where T : Control
    {
        // Takes the first visible TextBlock with the label's text, then the first control of type
        // T among its later siblings. The label's parent must be a Panel, or the cast throws.
        var text = Shown<TextBlock>(w).First(t => t.Text == label);
        var siblings = ((Panel)text.Parent!).Children;
        return siblings.Skip(siblings.IndexOf(text) + 1).OfType<T>().First();
    }

    private static async Task Click(Window w, string content, Control? within = null)
    {
        // Searches within's descendants when within is given, otherwise the whole window, for the
        // first visible button whose Content equals the caption. It then clicks that button
        // through Click(Button).
        var button = (within?.GetVisualDescendants() ?? w.GetVisualDescendants()).OfType<Button>()
            .First(b => b.IsEffectivelyVisible && content.Equals(b.Content));
        await Click(button);
    }

    private static void Tab(Window w, int index)
    {
        // Sets the index on the first TabControl found and runs jobs so the new tab's content is
        // drawn.
        w.GetVisualDescendants().OfType<TabControl>().First().SelectedIndex = index;
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// The PAN is never typed. After the GSTIN is saved the server must hold AAACS1234K, and the
    /// boxes must keep the new values after the save.
    /// </summary>
    [AvaloniaFact]
    public async Task Company_settings_change_the_company_name_and_gstin_and_read_them_back()
    {
        var s = await OwnCompany(await SignedIn(), "Settings Traders");
        var vm = new CompanySettingsViewModel(s.Client, s.Settings);
        await vm.LoadAsync();
        var w = Show(new CompanySettingsView { DataContext = vm });

        Box(w, "Company name").Text = "Settings Traders Bengaluru";
        Box(w, "GSTIN").Text = "29AAACS1234K1Z1";
        await Click(w, "Save (Ctrl+S)");

        Assert.Null(vm.ErrorMessage);
        var saved = await s.Client.Companies.GetByIdAsync(s.CompanyId);
        Assert.Equal(("Settings Traders Bengaluru", "29AAACS1234K1Z1", "AAACS1234K"), (saved.Name, saved.Gstin, saved.Pan));
        Assert.Equal(("Settings Traders Bengaluru", "29AAACS1234K1Z1"), (Box(w, "Company name").Text, Box(w, "GSTIN").Text));
    }

    [AvaloniaFact]
    public async Task Company_settings_save_for_a_role_that_manages_the_company_but_cannot_see_reports()
    {
        var s = await OwnCompany(await SignedIn(), "Office Admin Traders");
        // The role can view and manage companies and view vouchers, and has no report permission.
        var role = await s.Client.Administration.CreateRoleAsync(new("Office Admin", "company settings", ["Companies.View", "Companies.Manage", "Vouchers.View"]));
        await s.Client.Administration.CreateUserAsync(new BranoRel.Application.Features.Users.Commands.CreateUserCommand(
            "Office Admin", "officeadmin@example.com", "OfficePass2026", [role.Id], [s.CompanyId]));
        // A separate client from a fresh service collection points at the test server. Signing the
        // new user in on it leaves the owner's sign-in in s.Client as it was.
        var client = new ServiceCollection().AddElraTroClient(o => o.BaseUrl = fixture.BaseUrl)
            .BuildServiceProvider().GetRequiredService<IElraTroClient>();
        var settings = new LocalSettingsStore(Path.Combine(Directory.CreateTempSubdirectory("elratro-office-").FullName, "settings.json"));
        // The new user signs in with that client, and the active company is then set in the user's
        // own settings store.
        await new LoginViewModel(client, settings) { Email = "officeadmin@example.com", Password = "OfficePass2026" }.LoginAsync();
        settings.Set("ActiveCompanyId", s.CompanyId);
        var vm = new CompanySettingsViewModel(client, settings);
        await vm.LoadAsync();
        var w = Show(new CompanySettingsView { DataContext = vm });

        Box(w, "Company name").Text = "Office Admin Traders Mysuru";
        await Click(w, "Save (Ctrl+S)");

        Assert.Null(vm.ErrorMessage);
        Assert.Equal("Settings saved.", vm.StatusMessage);
        Assert.Equal("Office Admin Traders Mysuru", (await client.Companies.GetByIdAsync(s.CompanyId)).Name);
    }

    [AvaloniaFact]
    public async Task A_message_template_is_made_in_the_editor_and_made_the_default()
    {
        var s = await OwnCompany(await SignedIn(), "Template Traders");
        var vm = new CompanySettingsViewModel(s.Client, s.Settings);
        await vm.LoadAsync();
        var w = Show(new CompanySettingsView { DataContext = vm });
        // Switches by the tab index CompanySettingsViewModel.Tabs.MessageTemplates names.
        Tab(w, CompanySettingsViewModel.Tabs.MessageTemplates);

        await Click(w, "New template");
        Box(w, "Template name").Text = "Festive thanks";
        // The {CashierName} button adds the placeholder to the template text. The saved text must
        // end with "{CompanyName} {CashierName}".
        await Click(w, "{CashierName}");
        await Click(w, "Save template");
        // The editor closes on a successful save. If it stays open, TemplateStatus is the
        // assertion's message.
        Assert.False(vm.IsTemplateEditorOpen, vm.TemplateStatus);
        var row = w.GetVisualDescendants().OfType<ListBoxItem>().Single(i => (i.DataContext as MessageTemplateDto)?.Name == "Festive thanks");
        // Make default is looked for only inside the new template's own row.
        await Click(w, "Make default", row);

        // Templates are read back by ErpApi.GetAsync from the company's message-templates
        // endpoint.
        var templates = await ErpApi.GetAsync<List<MessageTemplateDto>>(s.Client.HttpClient, $"api/v1/companies/{s.CompanyId}/message-templates");
        var made = templates.Single(t => t.Name == "Festive thanks");
        Assert.True(made.IsDefault);
        Assert.EndsWith("{CompanyName} {CashierName}", made.TemplateText);
    }

    /// <summary>
    /// The pickers a window opens: each open or save picker answers with the file given. (Avalonia's
    /// storage interfaces are not for implementing in code, so the picker and its file are proxies.)
    /// </summary>
    private sealed class PickedPath(string path) : IStorageProviderFactory
    {
        /// <summary>
        /// Every provider made is a Picker proxy carrying the given path.
        /// </summary>
        public IStorageProvider CreateProvider(TopLevel topLevel) => Picker.Of<IStorageProvider>(path);
    }

    /// <summary>Registers the pickers' factory as a platform does (Avalonia keeps its locator's writer to itself).</summary>
    private static void UsePickers(IStorageProviderFactory? factory)
    {
        // Reads CurrentMutable among static public and non-public members, then binds the factory
        // with Bind and ToConstant as AnswerFileDialogs does. Null hands the pickers back to the
        // platform.
        var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)!.GetValue(null)!;
        var binding = locator.GetType().GetMethod("Bind")!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(locator, null)!;
        binding.GetType().GetMethod("ToConstant")!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(binding, [factory]);
    }

    /// <summary>
    /// One proxy class answers IStorageProvider and IStorageFile calls alike, from a single path.
    /// </summary>
    public class Picker : System.Reflection.DispatchProxy
    {
        private string _path = "";

        /// <summary>
        /// Creates a proxy of T and stores the path in it. Of builds the provider and each file it
        /// returns.
        /// </summary>
        public static T Of<T>(string path)
        {
            var proxy = Create<T, Picker>();
            ((Picker)(object)proxy!)._path = path;
            return proxy;
        }

        /// <summary>
        /// Open and save pickers both return a file proxy with the same path. Any member not listed
        /// throws NotSupportedException naming it, so a screen that calls it fails the test.
        /// </summary>
        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_CanOpen" or "get_CanSave" => true,
            "get_Path" => new Uri(_path),
            "get_Name" => Path.GetFileName(_path),
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([Of<IStorageFile>(_path)]),
            "SaveFilePickerAsync" => Task.FromResult<IStorageFile?>(Of<IStorageFile>(_path)),
            "Dispose" => null,
            _ => throw new NotSupportedException(method.Name),
        };
    }

    /// <summary>
    /// Builds the data-tools view model on the session, the fixture's host and a DailyBackupRunner
    /// over the same settings and host.
    /// </summary>
    private CompanyDataToolsViewModel DataTools(Session s) => new(s.Client, s.Settings, fixture.Host, new DailyBackupRunner(s.Settings, fixture.Host));

    [AvaloniaFact]
    public async Task A_password_protected_company_backup_is_exported_and_restored_under_a_new_name()
    {
        var s = await OwnCompany(await SignedIn(), "Backup Traders");
        await Ledger(s, "Backup Customer", "Sundry Debtors");
        var file = Path.Combine(Directory.CreateTempSubdirectory("elratro-export-").FullName, "backup.elratro");
        // The export's save picker and the restore's open picker both answer with this one file.
        UsePickers(new PickedPath(file));
        try
        {
            var vm = DataTools(s);
            await vm.LoadAsync();
            var w = Show(new CompanyDataToolsView { DataContext = vm });

            // The same password goes into the export box and the restore box, so the restore must
            // open the file just exported.
            Box(w, "Backup password (blank uses the standard one)").Text = "Monsoon#42";
            await Click(w, "Export backup…");
            Assert.Null(vm.ErrorMessage);
            Assert.True(File.Exists(file));

            Box(w, "Password of the backup (blank uses the standard one)").Text = "Monsoon#42";
            await Click(w, "Pick backup file…");
            Assert.Null(vm.ErrorMessage);
            // Once a file is picked, the box watermarked "No backup file selected" shows its path.
            Assert.Equal(file, Box(w, "No backup file selected").Text);
            Box(w, "Name of the restored company").Text = "Backup Traders Copy";
            await Click(w, "Restore");

            Assert.Null(vm.ErrorMessage);
            var restored = (await s.Client.Companies.GetAllAsync()).Single(c => c.Name == "Backup Traders Copy");
            // The restored company must carry the ledger made before the export.
            Assert.Contains((await s.Client.Ledgers.GetAllAsync(restored.Id)).Items, l => l.Name == "Backup Customer");
        }
        finally
        {
            UsePickers(null);
        }
    }

    [AvaloniaFact]
    public async Task The_year_end_tab_splits_the_books_into_a_new_years_company()
    {
        var s = await OwnCompany(await SignedIn(), "Split Traders");
        var vm = DataTools(s);
        var w = Show(new CompanyDataToolsView { DataContext = vm });
        // Index 3 is the year-end tab in this view.
        Tab(w, 3);

        After<TextBox>(w, "New year's company name").Text = "Split Traders Next Year";
        var from = After<DatePicker>(w, "First day of the new financial year");
        // The new year starts one year after the date the picker is preset to.
        from.SelectedDate = from.SelectedDate!.Value.AddYears(1);
        await Click(w, "Split year");

        Assert.Null(vm.ErrorMessage);
        var next = (await s.Client.Companies.GetAllAsync()).Single(c => c.Name == "Split Traders Next Year");
        // The new company's financial year starts on the picked day, compared as a date.
        Assert.Equal(DateOnly.FromDateTime(vm.SplitFromDate!.Value.Date), next.CurrentFinancialYearFrom);
    }

    [AvaloniaFact]
    public async Task A_shift_is_closed_with_its_note_counts_and_the_day_is_closed()
    {
        var s = await OwnCompany(await SignedIn(), "Shift Traders");
        var vm = new CashierShiftsViewModel(s.Client, s.Settings);
        await vm.InitializeAsync();
        var w = Show(new CashierShiftsView { DataContext = vm });

        Box(w, "Cashier").Text = "Meena";
        await Click(w, "Start Shift");
        // Counts of 2 × 500, 3 × 100 and 4 × 1 give actual cash of 1000 + 300 + 4 = 1304.
        After<NumericUpDown>(w, "₹500 ×").Value = 2;
        After<NumericUpDown>(w, "₹100 ×").Value = 3;
        After<NumericUpDown>(w, "₹1 ×").Value = 4;
        Box(w, "Supervisor").Text = "Ravi";
        Box(w, "Remarks").Text = "Counted twice";
        await Click(w, "Close Shift");
        Box(w, "Closed by").Text = "Manager Anil";
        await Click(w, "Day Close");

        // The fresh company has a single shift, and the day close counts that one shift.
        var shift = Assert.Single(await s.Client.PosShifts.GetShiftsAsync(s.CompanyId));
        Assert.Equal((2, 3, 4, 1304m, "Ravi", "Meena"), (shift.Notes500, shift.Notes100, shift.Coins1, shift.ActualCash, shift.SupervisorName, shift.CashierName));
        var close = Assert.Single(await s.Client.PosShifts.GetDayCloseHistoryAsync(s.CompanyId));
        Assert.Equal(("Manager Anil", 1), (close.ClosedBy, close.TotalShiftsCount));
        Assert.StartsWith("Day Close #", vm.StatusMessage);
    }

    [AvaloniaFact]
    public async Task A_redemption_slab_and_an_offer_are_saved_from_the_loyalty_screen()
    {
        var s = await OwnCompany(await SignedIn(), "Loyalty Traders");
        var vm = new LoyaltySettingsViewModel(s.Client, s.Settings);
        await vm.InitializeAsync();
        var w = Show(new LoyaltySettingsView { DataContext = vm });

        // Tab 4 holds redemption slabs and tab 5 offers.
        Tab(w, 4);
        After<NumericUpDown>(w, "From points").Value = 500;
        After<NumericUpDown>(w, "₹ per point").Value = 0.25m;
        await Click(w, "Save slab");
        Assert.Null(vm.ErrorMessage);
        Tab(w, 5);
        Box(w, "Offer title").Text = "Diwali 10% off";
        // The offer's discount is the first visible NumericUpDown on the offers tab.
        Shown<NumericUpDown>(w).First().Value = 10;
        await Click(w, "Save offer");
        Assert.Null(vm.ErrorMessage);

        var slabs = await ErpApi.GetAsync<List<RewardPointsRedemptionSlabDto>>(s.Client.HttpClient, $"api/v1/companies/{s.CompanyId}/loyalty/settings/redemption-slabs");
        // One slab is held, starting at 500 points, at 0.25 rupees a point.
        Assert.Equal((500, 0.25m), (Assert.Single(slabs).MinPoints, slabs[0].RupeesPerPoint));
        var offers = await ErpApi.GetAsync<List<OfferDto>>(s.Client.HttpClient, $"api/v1/companies/{s.CompanyId}/loyalty/offers");
        Assert.Equal(("Diwali 10% off", 10m, true), (Assert.Single(offers).Title, offers[0].DiscountValue, offers[0].IsActive));
    }

    [AvaloniaFact]
    public async Task The_onboarding_wizard_is_finished_with_upi_and_whatsapp_details()
    {
        var s = await SignedIn();
        var settings = new LocalSettingsStore(Path.Combine(Directory.CreateTempSubdirectory("elratro-wizard-").FullName, "settings.json"));
        var vm = new OnboardingWizardViewModel(s.Client, settings);
        var w = Show(new OnboardingWizardView { DataContext = vm });

        // The wizard's steps run in order: company name and state, GSTIN, UPI ID and payee name, a
        // step left as it is, then WhatsApp's phone number ID and access token, and finally Create
        // my company.
        After<TextBox>(w, "Company name").Text = "Wizard Traders";
        var state = After<ComboBox>(w, "State");
        state.SelectedItem = state.Items.OfType<string>().First(n => n.Contains("Karnataka"));
        await Click(w, "Next");
        After<TextBox>(w, "GSTIN").Text = "29AAACW1234K1Z8";
        await Click(w, "Next");
        Box(w, "store@bank").Text = "wizardtraders@okhdfc";
        After<TextBox>(w, "UPI payee name").Text = "Wizard Traders Counter";
        await Click(w, "Next");
        await Click(w, "Next");
        Shown<CheckBox>(w).Single(c => "WhatsApp".Equals(c.Content)).IsChecked = true;
        // Jobs run after WhatsApp is checked so its fields become visible before Box, which sees
        // only visible boxes, looks them up.
        Dispatcher.UIThread.RunJobs();
        Box(w, "Phone number ID from Meta").Text = "109876543210";
        Box(w, "Access token from Meta").Text = "EAAG-wizard-token";
        await Click(w, "Next");
        Assert.Null(vm.ErrorMessage);
        await Click(w, "Create my company");

        Assert.Null(vm.ErrorMessage);
        var company = (await s.Client.Companies.GetAllAsync()).Single(c => c.Name == "Wizard Traders");
        company = await s.Client.Companies.GetByIdAsync(company.Id);
        Assert.Equal(("wizardtraders@okhdfc", "Wizard Traders Counter"), (company.UpiId, company.UpiPayeeName));
        Assert.Equal(("109876543210", true), (company.WhatsappPhoneNumberId, company.WhatsappNotificationsEnabled));
        // The API key is only checked to be non-empty, not compared with the typed token.
        Assert.False(string.IsNullOrEmpty(company.WhatsappApiKey));
    }

    /// <summary>A text element the designer draws on its paper: the box around the text that starts so.</summary>
    private static Border Drawn(Window w, string text) => Shown<TextBlock>(w)
        .Single(t => t.Text?.StartsWith(text) == true && t.FindAncestorOfType<Canvas>() is not null).FindAncestorOfType<Border>()!;

    /// <summary>Picks a layout by its name in the designer's start / open picker.</summary>
    private static Task Pick(Window picker, string name) => Click(picker.GetVisualDescendants().OfType<Button>()
        .Single(b => b.Content is StackPanel p && ((TextBlock)p.Children[0]).Text == name));

    [AvaloniaFact]
    public async Task Page_setup_cancelled_leaves_the_layouts_page_as_it_was()
    {
        var s = await SignedIn();
        var vm = new PrintLayoutDesignerViewModel(s.Client, s.Settings);
        var w = Show(new PrintLayoutDesignerView { DataContext = vm });
        await vm.InitializeAsync("BarcodeLabel");
        await Click(w, "＋ New layout");
        // The first dialog the window opens is the layout picker, so any dialog is accepted.
        await Pick(await Dialog(w, _ => true), "Barcode label 50 x 25 mm (roll)");
        var page = vm.Layout.Page;
        var before = (page.LabelWidthMm, page.LabelHeightMm, page.Across, page.Down, page.WidthMm, page.HeightMm);

        await Click(w, "Label 50 x 25 mm, 1 across");                         // the page set-up button
        await Click(await Dialog(w, d => d.Title == "Page setup"), "Cancel");
        // Waits until the page setup dialog has closed and the window owns no other.
        await Shown(() => w.OwnedWindows.Count == 0);

        // Cancelling must leave all six page measures as they were.
        Assert.Equal(before, (page.LabelWidthMm, page.LabelHeightMm, page.Across, page.Down, page.WidthMm, page.HeightMm));
    }

    [AvaloniaTheory]
    [InlineData("Document", "A4 GST Tax Invoice", "Bill To")]
    [InlineData("BarcodeLabel", "Barcode label 50 x 25 mm (roll)", "MRP ₹")]
    public async Task A_ready_made_layout_is_drawn_and_an_element_dragged_is_saved_and_reopened_where_moved(string kind, string sample, string text)
    {
        var s = await SignedIn();
        var vm = new PrintLayoutDesignerViewModel(s.Client, s.Settings);
        var w = Show(new PrintLayoutDesignerView { DataContext = vm });
        await vm.InitializeAsync(kind);
        await Click(w, "＋ New layout");
        await Pick(await Dialog(w, _ => true), sample);
        // Every element of every band, header elements included, is drawn as one Border on a
        // Canvas, so the two counts match.
        Assert.Equal(vm.Layout.Bands.Sum(b => b.Elements.Count + b.HeaderElements.Count),
            Shown<Canvas>(w).Sum(c => c.Children.OfType<Border>().Count()));

        // A click on the text's box selects it. Selection must then hold just that element, found
        // in the layout by PrintLayoutEditing.Find.
        ClickAt(w, Drawn(w, text));
        var picked = Assert.Single(vm.Selection);
        var moved = PrintLayoutEditing.Find(vm.Layout, picked)!;
        var (x, y) = (moved.X, moved.Y);
        var box = Drawn(w, text);
        // Drags from the box's centre 40 to the right and 20 up in window coordinates. The
        // element's X must grow and its Y shrink.
        var from = box.TranslatePoint(new Point(box.Bounds.Width / 2, box.Bounds.Height / 2), w)!.Value;
        w.MouseDown(from, MouseButton.Left);
        w.MouseMove(new Point(from.X + 40, from.Y - 20));
        w.MouseUp(new Point(from.X + 40, from.Y - 20), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        Assert.True(moved.X > x && moved.Y < y);
        // The save caption carries "*" while the layout has unsaved changes.
        await Click(w, "💾 Save *");
        await Shown(() => vm.IsSaved && !vm.IsBusy);
        Assert.Null(vm.ErrorMessage);

        // A second view model and window open the saved layout by name, and its element must sit
        // where the drag left it.
        var again = new PrintLayoutDesignerViewModel(s.Client, s.Settings);
        var w2 = Show(new PrintLayoutDesignerView { DataContext = again });
        await again.InitializeAsync(kind);
        await Click(w2, "📂 Open a saved layout");
        await Pick(await Dialog(w2, _ => true), vm.LayoutName);
        await Shown(() => again.IsOpen);
        var reopened = PrintLayoutEditing.Find(again.Layout, picked)!;
        Assert.Equal((moved.X, moved.Y), (reopened.X, reopened.Y));
        // Both windows must place the text's box at the same canvas left and top.
        Assert.Equal((Canvas.GetLeft(Drawn(w, text)), Canvas.GetTop(Drawn(w, text))), (Canvas.GetLeft(Drawn(w2, text)), Canvas.GetTop(Drawn(w2, text))));
    }
}
