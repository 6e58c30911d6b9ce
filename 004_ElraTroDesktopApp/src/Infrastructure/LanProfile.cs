/*
 * Publishes this machine's app version and a UTC timestamp to a shared profile record through
 * LanProfileStore, on a timer that first fires after 10 seconds and then every 15 minutes. When
 * the machine is the LAN server with a LocalSettingsStore, it also publishes its machine name,
 * database host and exported shared settings. Clients read such profiles back through the other
 * methods: Unprotect decrypts DPAPI secrets for the current Windows user, and ResolvePrinter maps
 * an advertised printer to a local queue or to the server's UNC share using registry checks. All
 * of these swallow errors and return null, false or nothing.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Setup;

namespace ElraTro.Desktop.App.Infrastructure;

public static class LanProfile
{
    private static Timer? _timer;
    // Additional entropy for the DPAPI protection of profile secrets.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ENTROPY-PLACEHOLDER");

    public static void StartPublishing(Func<string?> connectionString, ISettingsStore settings, bool isLanServer)
    {
        // Disposing the previous timer means repeated calls keep a single schedule running.
        _timer?.Dispose();
        // The connection string delegate is re-evaluated on every tick, so a changed connection is
        // picked up without restarting the timer.
        _timer = new Timer(_ => { _ = PublishAsync(connectionString(), settings, isLanServer); },
            null, TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(15));
    }

    public static async Task PublishAsync(string? connectionString, ISettingsStore settings, bool isLanServer)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            return;
        try
        {
            var values = new Dictionary<string, string> { ["AppVersion"] = AppInfo.Version, ["UpdatedAtUtc"] = DateTime.UtcNow.ToString("o") };
            // If either condition fails, only AppVersion and UpdatedAtUtc are written.
            if (isLanServer && settings is LocalSettingsStore local)
            {
                values["ServerVersion"] = AppInfo.Version;
                values["ServerMachine"] = Environment.MachineName;
                // PostgreSQL publishes the Host value; SQL Server publishes DataSource, so "Data
                // Source=SHOP\SQLEXPRESS" publishes "SHOP\SQLEXPRESS".
                values["SqlServer"] = DatabaseBackupService.IsPostgreSql
                    ? new Npgsql.NpgsqlConnectionStringBuilder(connectionString).Host ?? string.Empty
                    : new SqlConnectionStringBuilder(connectionString).DataSource;
                values["SharedSettings"] = SharedClientSettings.Export(local);
            }
            await LanProfileStore.WriteAsync(connectionString, values);
        }
        catch { /* discovery is best-effort; startup never waits on it */ }
    }

    /// <summary>DPAPI-CurrentUser decrypt of a profile secret; null on any failure.</summary>
    public static string? Unprotect(string? protectedBase64)
    {
        if (string.IsNullOrWhiteSpace(protectedBase64))
            return null;
        try
        {
            // A malformed Base64 string, or data protected for another user or with different
            // entropy, throws here and falls to the catch, which returns null.
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedBase64), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return null; }
    }

    /// <summary>
    /// Resolves a shop-advertised printer name on THIS machine: local first,
    /// then the server's UNC share (<c>\\&lt;server&gt;\&lt;name&gt;</c>).
    /// </summary>
    public static string? ResolvePrinter(string? name, string? serverMachine)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        if (PrinterExists(name))
            return name;
        // A name already in UNC form gets no second prefix, and without a server name there is
        // nothing left to try.
        if (string.IsNullOrWhiteSpace(serverMachine) || name.StartsWith(@"\\", StringComparison.Ordinal))
            return null;
        // For example, name "Counter1" with server " SHOP-PC " becomes \\SHOP-PC\Counter1 after
        // trimming.
        var unc = @"\\" + serverMachine.Trim() + @"\" + name;
        return PrinterExists(unc) ? unc : null;
    }

    /// <summary>Installed on this machine — as a local queue or a
    /// Point-and-Print connection (<c>Printers\Connections</c>, commas in the
    /// key name stand for <c>\</c>).</summary>
    public static bool PrinterExists(string? name)
    {
        // The registry only exists on Windows, so any other OS reports the printer as missing.
        if (string.IsNullOrWhiteSpace(name) || !OperatingSystem.IsWindows())
            return false;
        try
        {
            using (var local = Registry.LocalMachine.OpenSubKey(
                       @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + name))
                if (local != null)
                    return true;
            // Per-user connections use commas for backslashes, so the key ",,SHOP-PC,Counter1"
            // matches \\SHOP-PC\Counter1, ignoring case.
            using var connections = Registry.CurrentUser.OpenSubKey(@"Printers\Connections");
            return connections?.GetSubKeyNames().Any(k =>
                string.Equals(k.Replace(',', '\\'), name, StringComparison.OrdinalIgnoreCase)) == true;
        }
        catch { return false; }
    }
}
