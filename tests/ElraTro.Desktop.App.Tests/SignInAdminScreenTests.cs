/*
 * Drives the sign-in screen, its password and recovery prompts, Administration's role and user
 * editors, and the database setup wizard through visible controls in headless Avalonia windows.
 * Controls are found by watermark, caption, text or automation name, given values, and pressed
 * with the resulting work awaited. Each test then checks the visible text or view-model state.
 * Most tests then sign in again with a fresh login to show that the change reached the server.
 * Every lookup first runs pending dispatcher jobs so that bindings and visibility reflect the last
 * step.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BranoRel.Application.Features.Users.Commands;
using BranoRel.Shared.Constants;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Host;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Npgsql;

namespace ElraTro.Desktop.App.Tests;

/// <summary>
/// The sign-in screen, the setup wizard and Administration, each job done through the view's own
/// controls: typed into its boxes, picked in its lists and pressed on its buttons.
/// </summary>
public partial class ScreenJobTests
{
    /// <summary>
    /// Resolved from the running app's container on each use, so it assumes App.Services has been
    /// built by the time a test touches it.
    /// </summary>
    private static MainWindowViewModel Shell => App.Services!.GetRequiredService<MainWindowViewModel>();

    /// <summary>The one control of its kind that the user sees and that matches.</summary>
    private static T Seen<T>(Window window, Func<T, bool> match) where T : Control
    {
        // Queued UI work is flushed before the tree is searched; otherwise a value just set, or a
        // panel just opened, might not yet be bound or visible.
        Dispatcher.UIThread.RunJobs();
        // Single throws when nothing matches or when two visible controls match, so an ambiguous
        // or hidden target fails the test at once. IsEffectivelyVisible skips controls inside
        // collapsed parents, such as an unselected tab.
        return window.GetVisualDescendants().OfType<T>().Single(c => c.IsEffectivelyVisible && match(c));
    }

    /// <summary>
    /// The watermark stands in for the field's identity. A watermark such as "Type it again" works
    /// only while one box carrying it is visible.
    /// </summary>
    private static void Type(Window window, string watermark, string text) =>
        Seen<TextBox>(window, t => t.Watermark == watermark).Text = text;

    /// <summary>
    /// Unlike Seen, this accepts zero or many matches and returns a yes/no. It compares the whole
    /// Text exactly, so part of a message does not count.
    /// </summary>
    private static bool Shows(Window window, string text)
    {
        Dispatcher.UIThread.RunJobs();
        return window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && t.Text == text);
    }

    /// <summary>Presses the button the user sees with this caption; a command is awaited to its end.</summary>
    private static async Task Press(Window window, string caption)
    {
        // caption.Equals(b.Content) matches only buttons whose Content is that exact string, so a
        // button whose content is a panel needs its own lookup.
        await Click(Seen<Button>(window, b => caption.Equals(b.Content)));
    }

    /// <summary>Types the user name and password into the sign-in screen and presses Sign in.</summary>
    private static async Task<Window> SignInOnScreen(LoginViewModel login, string user, string password)
    {
        // The window is returned so that a caller can keep working with prompts that appear in the
        // same view after signing in.
        var window = Draw(new LoginView { DataContext = login });
        Type(window, "User name or email", user);
        Type(window, "Password", password);
        await Press(window, "Sign in");
        return window;
    }

    [AvaloniaFact]
    public async Task The_owner_signs_in_with_the_default_password_and_replaces_it_in_the_prompt()
    {
        // The fixture is made and started here, not shared, and the finally block disposes it even
        // when an assertion fails.
        var host = new HostFixture();
        await host.InitializeAsync();
        try
        {
            // The login starts with empty credentials, so only what is typed into the view's boxes
            // is sent.
            var login = host.NewLogin("", "");
            var opened = false;
            login.LoginSucceeded += () => opened = true;
            // A known default password makes the login show the change-password prompt and not
            // raise LoginSucceeded, which is why opened is still false.
            var window = await SignInOnScreen(login, "owner", DefaultCredentials.KnownDefaults[0]);
            Assert.True(Shows(window, "Set your own password"));
            Assert.False(opened);

            Type(window, "8+ characters, letters and numbers", "Counter2026");
            // Counter2062 swaps the last digits of Counter2026, so the mismatch message is checked
            // before the matching entry is made.
            Type(window, "Type it again", "Counter2062");
            await Press(window, "Change password");
            Assert.True(Shows(window, "The two new passwords do not match."));
            Type(window, "Type it again", "Counter2026");
            await Press(window, "Change password");

            Assert.True(opened);
            Assert.False(Shows(window, "Set your own password"));
            // A separate login with the new password shows the change was stored; a null
            // ErrorMessage means it was accepted.
            var again = host.NewLogin("owner", "Counter2026");
            await again.LoginAsync();
            Assert.Null(again.ErrorMessage);
        }
        finally
        {
            await host.DisposeAsync();
        }
    }

    [AvaloniaFact]
    public async Task Recover_access_on_the_sign_in_screen_opens_the_recovery_screen_and_back()
    {
        // A shell of its own, past its start check, so no licence lock left over from another test lands mid-job.
        var shell = new SessionServices(await SignedIn(), fixture).Shell();
        // Waiting for the licence content means the shell's start check has finished before the
        // login view is drawn.
        await Until(() => shell.CurrentContent is LicenseViewModel);
        var window = Draw(new LoginView { DataContext = shell.Login });
        await Press(window, "Can't sign in? Recover access");

        // IsType both checks and casts; Close must then bring back the very Login instance, not a
        // new one.
        var recovery = Assert.IsType<AccessRecoveryViewModel>(shell.CurrentContent);
        recovery.Close();
        Assert.Same(shell.Login, shell.CurrentContent);
    }

    [AvaloniaFact]
    public async Task A_forgotten_password_is_reset_through_the_security_question()
    {
        var s = await SignedIn();
        // The user is created with an empty role list, one company, SecurityQuestions[2] and the
        // answer Mysuru. The reset screen must show that same question and accept that answer.
        await s.Client.Administration.CreateUserAsync(new CreateUserCommand("Forgetful Meena", "meena28", "First2026", [], [s.CompanyId],
            null, AdministrationViewModel.SecurityQuestions[2], "Mysuru"));
        var login = fixture.NewLogin("", "");
        var window = Draw(new LoginView { DataContext = login });

        await Press(window, "Forgot password?");
        Type(window, "Username or email of the account", "meena28");
        await Press(window, "Find");
        Assert.True(Shows(window, AdministrationViewModel.SecurityQuestions[2]));
        Type(window, "Your answer", "Mysuru");
        Type(window, "6+ characters", "Second2026");
        Type(window, "Type it again", "Second2026");
        await Press(window, "Reset password");

        Assert.True(Shows(window, "Password changed - sign in with your new password."));
        // The forgot-password panel's heading is gone once the reset has succeeded.
        Assert.False(Shows(window, "Forgot password"));
        var again = fixture.NewLogin("meena28", "Second2026");
        await again.LoginAsync();
        Assert.Null(again.ErrorMessage);
    }

    [AvaloniaFact]
    public async Task A_role_copied_from_another_with_pos_billing_added_reads_back_so_and_gets_a_user_who_signs_in()
    {
        var s = await SignedIn();
        var vm = new AdministrationViewModel(s.Client, Shell, s.Settings);
        var window = Draw(new AdministrationView { DataContext = vm });
        // The load is awaited before any role is picked, so vm.Roles is filled when the list is
        // searched.
        await vm.LoadDataCommand.ExecuteAsync(null);
        // Of the ListBoxes in the view, the roles list is the one whose ItemsSource is vm.Roles
        // itself.
        Seen<ListBox>(window, l => l.ItemsSource == vm.Roles).SelectedItem = vm.Roles.Single(r => r.Name == SystemRoles.Auditor);
        await Until(() => Shows(window, "Role: " + SystemRoles.Auditor));

        await Press(window, "Copy role");
        // Copying pre-fills the name box with the source role's name plus " (copy)".
        Assert.Equal(SystemRoles.Auditor + " (copy)", Seen<TextBox>(window, t => t.Watermark == "e.g. Cashier, Store Manager").Text);
        // The Transactions button's content is a Panel whose first child is a TextBlock reading
        // Transactions, so Press's string match cannot find it. The ".." pattern allows further
        // children.
        Task Transactions() => Click(Seen<Button>(window, b => b.Content is Panel { Children: [TextBlock { Text: "Transactions" }, ..] }));
        await Transactions();
        string[] posBilling = ["POS billing - Open", "POS billing - Add new"];
        foreach (var right in posBilling) Seen<CheckBox>(window, c => AutomationProperties.GetName(c) == right).IsChecked = true;
        // The name is blanked first, so the save is refused with the validation message before the
        // real name is given.
        Type(window, "e.g. Cashier, Store Manager", "");
        await Press(window, "Save role  Ctrl+S");
        Assert.True(Shows(window, "Give the role a name (2 letters or more)."));
        Type(window, "e.g. Cashier, Store Manager", "Counter Billing");
        await Press(window, "Save role  Ctrl+S");
        // Saving is confirmed by the new name appearing in the roles list.
        await Until(() => vm.Roles.Any(r => r.Name == "Counter Billing"));

        // Opened again from the list, the role shows just the two voucher rights ticked.
        Seen<ListBox>(window, l => l.ItemsSource == vm.Roles).SelectedItem = vm.Roles.Single(r => r.Name == SystemRoles.Auditor);
        // Selecting another role first means the editor is refilled from the saved role when
        // Counter Billing is picked again.
        await Until(() => Shows(window, "Role: " + SystemRoles.Auditor));
        Seen<ListBox>(window, l => l.ItemsSource == vm.Roles).SelectedItem = vm.Roles.Single(r => r.Name == "Counter Billing");
        await Until(() => Shows(window, "Role: Counter Billing"));
        await Transactions();
        // Sequence equality is order-sensitive. Of the visible check boxes, exactly these two must
        // be ticked, in this order.
        Assert.Equal(posBilling, window.GetVisualDescendants().OfType<CheckBox>()
            .Where(c => c.IsEffectivelyVisible && c.IsChecked == true).Select(AutomationProperties.GetName).OfType<string>());

        // Index 1 selects the second tab, where the New User button is; exactly one TabControl may
        // be visible.
        Seen<TabControl>(window, _ => true).SelectedIndex = 1;
        await Press(window, "New User");
        Type(window, "User's name", "Counter Ravi");
        Type(window, "e.g. ramesh", "ravi28");
        Type(window, "6+ characters", "Ravi2026");
        Seen<CheckBox>(window, c => "Counter Billing".Equals(c.Content)).IsChecked = true;
        await Press(window, "Save user");
        // StatusMessage is passed as the failure text, so a failed save reports the view model's
        // own message.
        Assert.False(vm.IsError, vm.StatusMessage);
        Assert.True(Shows(window, "Counter Ravi"));
        // The login name typed into the "e.g. ramesh" box is looked up through the user's Email.
        var user = (await s.Client.Administration.GetUsersAsync()).Single(u => u.Email == "ravi28");
        Assert.Equal("Counter Billing", Assert.Single(user.Roles).RoleName);

        var login = fixture.NewLogin("", "");
        var opened = false;
        login.LoginSucceeded += () => opened = true;
        // A successful sign-in by the new user shows the copied role can actually be used.
        await SignInOnScreen(login, "ravi28", "Ravi2026");
        Assert.Null(login.ErrorMessage);
        Assert.True(opened);
    }

    [AvaloniaFact]
    public async Task Change_database_on_the_sign_in_screen_leads_to_the_wizard_that_sets_up_a_new_database()
    {
        // The environment variable is set for the whole process and stays set after this test.
        Environment.SetEnvironmentVariable("Database__Provider", "PostgreSQL");
        // The app's shell, on a database its server cannot reach; its client follows its server as the app's does.
        var server = new HostFixture();
        // A fresh temporary settings file keeps the app's real settings untouched.
        var settings = new LocalSettingsStore(Path.Combine(Directory.CreateTempSubdirectory("elratro-setup-").FullName, "settings.json"));
        // Password not-this makes the stored connection fail, so the sign-in fails and offers
        // Change database.
        settings.Set("ConnectionString", new NpgsqlConnectionStringBuilder(TestAppBuilder.BaseConnection) { Password = "not-this" }.ConnectionString);
        // The handler is inserted at index 0 of the additional handlers and is given server.Host
        // and the same base URL.
        var client = new ServiceCollection().AddElraTroClient(o => o.BaseUrl = "http://127.0.0.1:9")
            .ConfigureAll<HttpClientFactoryOptions>(o => o.HttpMessageHandlerBuilderActions.Add(b => b.AdditionalHandlers.Insert(0,
                new EmbeddedHostAddressHandler(server.Host, "http://127.0.0.1:9"))))
            .BuildServiceProvider().GetRequiredService<IElraTroClient>();
        var shell = new SessionServices(new Session(client, settings, Guid.Empty), server).Shell();
        await Until(() => shell.CurrentContent is LicenseViewModel);
        // Any password is used, since the sign-in only has to fail on the unreachable database.
        await Press(await SignInOnScreen(shell.Login, "owner", "Whatever2026"), "Change database");
        var window = new MainWindow { DataContext = shell };
        window.Show();
        Assert.True(Shows(window, "Database server"));
        // Cancel must return the shell to the same Login it left.
        await Press(window, "Cancel");
        Assert.Same(shell.Login, shell.CurrentContent);
        await Press(window, "Change database");

        // The database gets a unique name, and the finally block drops it.
        var database = TestAppBuilder.UniqueDatabase();
        try
        {
            Type(window, "Connection to the database server", database);
            Type(window, "Database name", "Setup Trial");
            await Press(window, "Next");
            Type(window, "Administrator's name", "Asha Rao");
            Type(window, "e.g. ramesh", "asha");
            Type(window, "10 digits (optional)", "9845012345");
            Type(window, "8+ characters, letters and numbers", "Asha2026");
            Type(window, "Type it again", "Asha2026");
            await Press(window, "Set up the database");

            Assert.True(Shows(window, "Done"));
            Assert.True(Shows(window, "The database 'Setup Trial' is ready. Sign in as asha."));
            // The connection string the wizard stored is exactly the one typed into the server
            // box.
            Assert.Equal(database, settings.Get<string>("ConnectionString"));
            // The error from the earlier failed sign-in is still shown until Done is pressed.
            Assert.NotNull(shell.Login.ErrorMessage);
            await Press(window, "Done");
            // After Done, the login is pre-filled with the new administrator's user name and its
            // error is cleared.
            await Shown(() => shell.Login.Email == "asha");
            Assert.Null(shell.Login.ErrorMessage);
            Type(window, "Password", "Asha2026");
            await Press(window, "Sign in");
            Assert.Null(shell.Login.ErrorMessage);
            // The shell's user name is the administrator's name entered in the wizard.
            Assert.Equal("Asha Rao", shell.CurrentUserName);
        }
        finally
        {
            // The server is disposed before the database is dropped; the drop clears pools and
            // forces off any remaining connections.
            await server.DisposeAsync();
            await TestAppBuilder.DropDatabaseAsync(database);
        }
    }
}
