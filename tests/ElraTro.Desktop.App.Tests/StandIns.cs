/*
 * StandIn starts a helper server DLL from the test output folder with dotnet on a free loopback
 * port, waits until the port accepts connections, and kills the process when disposed.
 * SignedInCompany builds its own client and settings store against a HostFixture server, then goes
 * through login, the password change and the onboarding wizard. It stores the new company as
 * active in those settings, so callers can construct view models directly from the client,
 * settings and id it returns.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BranoRel.Shared.Constants;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.Tests;

/// <summary>A stand-in of stubs/ (built beside the tests) running on a free loopback port.</summary>
public sealed class StandIn : IAsyncDisposable
{
    private readonly Process _process;
    public string Url { get; }

    private StandIn(Process process, string url) => (_process, Url) = (process, url);

    public static async Task<StandIn> StartAsync(string name, params string[] args)
    {
        // Binding to port 0 makes the OS pick a free port; the listener is stopped straight away
        // so the child process can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var url = $"http://127.0.0.1:{port}";
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        // The DLL path, "--urls" with the URL, and then the caller's extra arguments are each
        // added as separate entries, so none need quoting.
        foreach (var arg in (string[])[Path.Combine(AppContext.BaseDirectory, name + ".dll"), "--urls", url, .. args])
            start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        // Standard output is redirected, so it is read asynchronously to keep the child from
        // stalling on a full pipe.
        process.BeginOutputReadLine();
        // Tries to connect up to 100 times at 100 ms intervals, about 10 s. If the port never
        // answers, StartAsync still returns, and the first request to Url fails instead.
        for (var i = 0; i < 100; i++)
        {
            try { using var probe = new TcpClient(); await probe.ConnectAsync(IPAddress.Loopback, port); break; }
            catch (SocketException) { await Task.Delay(100); }
        }
        return new StandIn(process, url);
    }

    public ValueTask DisposeAsync()
    {
        _process.Kill();
        _process.Dispose();
        return ValueTask.CompletedTask;
    }
}

/// <summary>The owner signed in (first password changed) and a company made through the onboarding wizard, as a new user starts.</summary>
public sealed record SignedInCompany(IElraTroClient Client, LocalSettingsStore Settings, Guid CompanyId)
{
    public static async Task<SignedInCompany> OpenAsync(HostFixture host, string company)
    {
        // Each call gets its own client pointed at the fixture's BaseUrl and a settings file in a
        // new temporary directory, so companies opened this way do not share settings.
        var client = new ServiceCollection().AddElraTroClient(o => o.BaseUrl = host.BaseUrl)
            .BuildServiceProvider().GetRequiredService<IElraTroClient>();
        var settings = new LocalSettingsStore(Path.Combine(Directory.CreateTempSubdirectory("elratro-standin-").FullName, "settings.json"));
        var login = new LoginViewModel(client, settings) { Email = "owner", Password = DefaultCredentials.KnownDefaults[0] };
        await login.LoginAsync();
        login.NewPassword = login.ConfirmNewPassword = "OwnerStandIn2026";
        await login.ChangeDefaultPasswordAsync();
        var wizard = new OnboardingWizardViewModel(client, settings) { CompanyName = company, IsGstRegistered = true, Gstin = "29ABCDE1234F1Z5" };
        wizard.State = wizard.States.First(s => s.Contains("Karnataka"));
        await wizard.FinishAsync();
        var id = (await client.Companies.GetAllAsync()).Single(c => c.Name == company).Id;
        // The id is stored under ActiveCompanyId in the same settings store later passed to view
        // models together with this client.
        settings.Set("ActiveCompanyId", id);
        return new SignedInCompany(client, settings, id);
    }
}
