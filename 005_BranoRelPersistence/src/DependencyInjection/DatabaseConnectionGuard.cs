using Microsoft.Data.SqlClient;

namespace BranoRel.Persistence.DependencyInjection;

/// <summary>
/// Result of a side-effect-free sanity check of the SQL Server connection string.
/// Only the connection string is inspected; no connection is opened.
/// </summary>
public sealed record DatabaseConnectionReport(
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings,
    string Host,
    bool IsAmazonRds);

public static class DatabaseConnectionGuard
{
    private static readonly string[] LocalHostNames = [".", "localhost", "(local)", "127.0.0.1", "::1"];

    public static DatabaseConnectionReport Evaluate(string? connectionString, bool isProduction, bool enforceSecure)
    {
        var errors = new List<string>();
        var warnings = new List<string>();

        // An empty or whitespace string returns at once, so no host check or strictness rule runs
        // for it.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            errors.Add("ConnectionStrings:DefaultConnection is not configured. Set the ConnectionStrings__DefaultConnection environment variable.");
            return new DatabaseConnectionReport(errors, warnings, "(none)", false);
        }

        SqlConnectionStringBuilder builder;
        try
        {
            builder = new SqlConnectionStringBuilder(connectionString);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or KeyNotFoundException)
        {
            errors.Add("ConnectionStrings:DefaultConnection is not a valid SQL Server connection string.");
            return new DatabaseConnectionReport(errors, warnings, "(invalid)", false);
        }

        // Amazon RDS detection and the local-host test both compare against this bare host, not
        // the full data source.
        var host = ExtractHost(builder.DataSource);
        var isAmazonRds = host.EndsWith(".rds.amazonaws.com", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".rds.amazonaws.com.cn", StringComparison.OrdinalIgnoreCase);
        var isLocal = LocalHostNames.Contains(host, StringComparer.OrdinalIgnoreCase)
            || host.StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase);

        // On Amazon RDS the transport is always required to be encrypted and authenticated,
        // regardless of the environment flag. Elsewhere, strictness is available as an opt-in
        // so ordinary on-prem instances are not broken by a missing certificate. Either way
        // the failures are reported in one pass.
        var strict = isAmazonRds || enforceSecure;

        // Outside strict mode a finding is a warning only in production on a non-local host.
        // Otherwise it is dropped, so development and local servers report nothing.
        void Report(bool condition, string message)
        {
            if (!condition)
            {
                return;
            }

            if (strict)
            {
                errors.Add(message);
            }
            else if (isProduction && !isLocal)
            {
                warnings.Add(message);
            }
        }

        // E = Encrypt, TSC = TrustServerCertificate — the standard SQL Server client options.
#pragma warning disable IDE1006
        bool e = (bool)builder.Encrypt;
        var tsc = builder.TrustServerCertificate;
#pragma warning restore IDE1006

        Report(!e,
            "The connection is not encrypted (Encrypt=False). Use Encrypt=True so credentials and data are protected in transit.");

        Report(tsc,
            "TrustServerCertificate=True switches off server-certificate validation. Remove it and install the AWS RDS CA bundle (global-bundle.pem) on the API host instead.");

        // In strict mode a SQL login (User ID and Password) is required; Integrated Security is rejected.
        var integrated = builder.IntegratedSecurity;
        var hasUserId = !string.IsNullOrWhiteSpace(builder.UserID);
        var hasPassword = !string.IsNullOrEmpty(builder.Password);

        // This check is not routed through Report, so a missing SQL login is an error in strict
        // mode and is never reported as a warning.
        if (strict && (integrated || !hasUserId || !hasPassword))
        {
            errors.Add("Amazon RDS SQL Server needs SQL authentication: set User ID and Password in the connection string (Integrated Security / Trusted_Connection is not available).");
        }

        return new DatabaseConnectionReport(errors, warnings, host, isAmazonRds);
    }

    /// <summary>
    /// Strips an optional "tcp:" prefix and anything from the first comma or backslash. For
    /// example, "tcp:db.example,1433" becomes "db.example" and "host\SQLEXPRESS" becomes "host".
    /// </summary>
    private static string ExtractHost(string? dataSource)
    {
        // A null data source yields an empty host, which matches neither the RDS suffixes nor the
        // local names.
        var host = (dataSource ?? string.Empty).Trim();

        if (host.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
        {
            host = host[4..];
        }

        var slash = host.IndexOfAny([',', '\\']);
        if (slash >= 0)
        {
            host = host[..slash];
        }

        return host.Trim();
    }
}
