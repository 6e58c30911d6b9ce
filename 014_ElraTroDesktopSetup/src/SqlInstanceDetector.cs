/*
 * Lists local SQL Server instances from the Windows registry and converts between a connection
 * string and its separate fields. DetectLocalInstances always returns at least one entry, falling
 * back to localhost\SQLEXPRESS off Windows, on registry errors, or when no instance is listed.
 * BuildConnectionString turns a host and port into the "host,port" data source form, and
 * ParseConnectionString splits that form back into host and port. ParseConnectionString returns
 * defaults matching BuildConnectionString's fallbacks when the string cannot be parsed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace ElraTro.Desktop.Setup
{
    /// <summary>
    /// ServerName is always localhost here; FullName is the data source to connect with, bare
    /// localhost for the default MSSQLSERVER instance and localhost\name otherwise.
    /// </summary>
    public record SqlServerInstanceInfo(
        string ServerName,
        string InstanceName,
        string FullName,
        bool IsExpress
    );

    public static class SqlInstanceDetector
    {
        /// <summary>
        /// Détecte les instances locales de SQL Server via le registre Windows.
        /// </summary>
        public static IReadOnlyList<SqlServerInstanceInfo> DetectLocalInstances()
        {
            var instances = new List<SqlServerInstanceInfo>();

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Hors Windows, on renvoie l'instance locale par défaut
                instances.Add(new SqlServerInstanceInfo("localhost", "SQLEXPRESS", "localhost\\SQLEXPRESS", true));
                return instances;
            }

            try
            {
                // Opens the 64-bit registry view explicitly, so a 32-bit process reads the same
                // key as a 64-bit one instead of the redirected view.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey? instanceRoot = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server"))
                    {
                        // The as cast yields null when the key or value is absent or not a
                        // multi-string, and then nothing is added here.
                        var installedInstances = instanceRoot?.GetValue("InstalledInstances") as string[];
                        if (installedInstances != null)
                        {
                            foreach (var instanceName in installedInstances)
                            {
                                // Express is judged by name only: an instance named SQLEXPRESS
                                // counts, an Express install under another name does not.
                                bool isExpress = instanceName.Contains("EXPRESS", StringComparison.OrdinalIgnoreCase);
                                // MSSQLSERVER is the default instance, reached by host name alone.
                                string fullName = instanceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                                    ? "localhost"
                                    : $"localhost\\{instanceName}";

                                instances.Add(new SqlServerInstanceInfo("localhost", instanceName, fullName, isExpress));
                            }
                        }
                    }
                }
            }
            catch
            {
                // Ignore les erreurs d'accès au registre
            }

            if (instances.Count == 0)
            {
                // Par défaut si rien n'est trouvé
                instances.Add(new SqlServerInstanceInfo("localhost", "SQLEXPRESS", "localhost\\SQLEXPRESS", true));
            }

            return instances;
        }

        /// <summary>
        /// Construit la chaîne de connexion.
        /// </summary>
        public static string BuildConnectionString(string dataSource, string initialCatalog = "ElraTro", bool integratedSecurity = true, string? user = null, string? password = null, int? port = null, bool trustServerCertificate = true, bool multipleActiveResultSets = true, int connectTimeout = 30)
        {
            var finalDataSource = string.IsNullOrWhiteSpace(dataSource) ? "localhost\\SQLEXPRESS" : dataSource.Trim();
            // Example: "srv:1500" becomes "srv,1500". A port argument is appended only when the
            // source has no port yet, the port isn't 1433, and no instance name is given, so "srv"
            // with 1500 gives "srv,1500" while "srv\SQLEXPRESS" is left unchanged.
            if (finalDataSource.Contains(':') && !finalDataSource.Contains(','))
                finalDataSource = finalDataSource.Replace(':', ',');
            else if (port.HasValue && port.Value > 0 && port.Value != 1433 && !finalDataSource.Contains(',') && !finalDataSource.Contains('\\'))
                finalDataSource += $",{port.Value}";

            var sb = new SqlConnectionStringBuilder
            {
                DataSource = finalDataSource,
                InitialCatalog = string.IsNullOrWhiteSpace(initialCatalog) ? "ElraTro" : initialCatalog.Trim(),
                TrustServerCertificate = trustServerCertificate,
                MultipleActiveResultSets = multipleActiveResultSets,
                ConnectTimeout = Math.Max(connectTimeout, 15)
            };

            if (integratedSecurity)
            {
                sb.IntegratedSecurity = true;
            }
            else
            {
                sb.IntegratedSecurity = false;
                // With SQL authentication, missing credentials become empty strings rather than
                // null.
                sb.UserID = user ?? string.Empty;
                sb.Password = password ?? string.Empty;
            }

            return sb.ConnectionString;
        }

        /// <summary>
        /// Parses an existing connection string to extract presentation fields.
        /// </summary>
        public static (string DataSource, string? Port, string InitialCatalog, bool IntegratedSecurity, string? User, string? Password, bool TrustServerCertificate, bool MultipleActiveResultSets) ParseConnectionString(string connectionString)
        {
            try
            {
                var builder = new SqlConnectionStringBuilder(connectionString);
                var fullSource = builder.DataSource;
                string? extractedPort = null;

                // Only the text after the first comma is read: "srv,1500" gives host "srv" and
                // port "1500", while a non-numeric part is dropped and Port stays null.
                if (fullSource.Contains(','))
                {
                    var parts = fullSource.Split(',');
                    fullSource = parts[0].Trim();
                    if (parts.Length > 1 && int.TryParse(parts[1].Trim(), out _))
                        extractedPort = parts[1].Trim();
                }

                return (
                    fullSource,
                    extractedPort,
                    string.IsNullOrWhiteSpace(builder.InitialCatalog) ? "ElraTro" : builder.InitialCatalog,
                    builder.IntegratedSecurity,
                    builder.UserID,
                    builder.Password,
                    builder.TrustServerCertificate,
                    builder.MultipleActiveResultSets
                );
            }
            catch 
            {
                // Any exception from the builder, such as a malformed string, yields these
                // defaults, the same ones BuildConnectionString falls back to.
                return ("localhost\\SQLEXPRESS", null, "ElraTro", true, null, null, true, true);
            }
        }
    }
}
