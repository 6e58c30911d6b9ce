/*
 * Starts the embedded server once per test class, on a uniquely named database of its own, and
 * builds sign-in view models wired to it the way the app registers its client. The built-in owner
 * signs in with the first known default password. That opens the change-password prompt instead of
 * succeeding. The tests then check that the changed password signs in without the prompt, and that
 * a wrong password gives the owner and an unknown user different messages.
 */
using BranoRel.Shared.Constants;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Host;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.Tests;

/// <summary>The embedded server as the app starts it, on a database of its own, dropped at the end.</summary>
public sealed class HostFixture : IAsyncLifetime
{
    private readonly string _connection = TestAppBuilder.UniqueDatabase();

    public EmbeddedHostManager Host { get; } = new();
    public string BaseUrl { get; private set; } = "";
    public string Connection => _connection;

    public async Task InitializeAsync()
    {
        // The base connection goes into the environment before the host starts, and the fixture's
        // own database is passed to StartAsync alongside it.
        Environment.SetEnvironmentVariable("ELRATRO_PG_CONNECTION", TestAppBuilder.BaseConnection);
        // Port 0 lets the host take a free port; the URL it returns is kept for every client
        // NewLogin builds.
        BaseUrl = await Host.StartAsync(0, _connection);
    }

    public async Task DisposeAsync()
    {
        await Host.DisposeAsync();
        await TestAppBuilder.DropDatabaseAsync(_connection);
    }

    /// <summary>The sign-in screen's view model with the client registered as the app registers it.</summary>
    public LoginViewModel NewLogin(string user, string password)
    {
        // A fresh service provider per login, so each view model has its own client instance
        // pointed at this fixture's server.
        var services = new ServiceCollection().AddElraTroClient(o => o.BaseUrl = BaseUrl).BuildServiceProvider();
        // Each login gets its settings file in a new temporary folder, so no test reads settings
        // another one saved.
        var settings = new LocalSettingsStore(Path.Combine(Directory.CreateTempSubdirectory("elratro-login-").FullName, "settings.json"));
        return new LoginViewModel(services.GetRequiredService<IElraTroClient>(), settings) { Email = user, Password = password };
    }
}

public class LoginTests(HostFixture fixture) : IClassFixture<HostFixture>
{
    [Fact]
    public async Task The_owner_signs_in_with_the_first_password_and_must_change_it()
    {
        var login = fixture.NewLogin("owner", DefaultCredentials.KnownDefaults[0]);
        var succeeded = false;
        login.LoginSucceeded += () => succeeded = true;

        await login.LoginAsync();
        Assert.Null(login.ErrorMessage);
        Assert.True(login.IsPasswordPromptOpen);
        // A default password cannot be kept, so the prompt offers no way to skip the change.
        Assert.False(login.CanKeepPassword);
        // LoginSucceeded is held back until the password has been changed.
        Assert.False(succeeded);

        login.NewPassword = login.ConfirmNewPassword = "OwnerTest2026";
        await login.ChangeDefaultPasswordAsync();
        Assert.Null(login.PasswordPromptError);
        Assert.True(succeeded);
        Assert.False(login.IsPasswordPromptOpen);

        var again = fixture.NewLogin("owner", "OwnerTest2026");
        // The flag was left true above; this handler clears it, so the assert below proves the
        // second sign-in raised LoginSucceeded straight away, with no prompt.
        again.LoginSucceeded += () => succeeded = false;
        await again.LoginAsync();
        Assert.Null(again.ErrorMessage);
        Assert.False(succeeded);
    }

    [Theory]
    [InlineData("owner", "The password for the built-in owner is not right.")]
    [InlineData("nobody@example.com", "The user name or the password is not right.")]
    public async Task A_wrong_password_is_refused_with_its_message(string user, string message)
    {
        var login = fixture.NewLogin(user, "not-the-password-1");
        var succeeded = false;
        login.LoginSucceeded += () => succeeded = true;

        await login.LoginAsync();

        Assert.False(succeeded);
        Assert.False(login.IsPasswordPromptOpen);
        // StartsWith lets the error message carry further text after the expected wording.
        Assert.StartsWith(message, login.ErrorMessage);
    }
}
