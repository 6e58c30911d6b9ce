using System;
using System.IO;

namespace ElraTro.Licensing
{
    /// <summary>Where the licence server and the licence file are.</summary>
    public static class LicenseEndpoints
    {
        /// <summary>
        /// The environment variable that points ElraTro at another licence server, for one a test
        /// server on this PC ("http://127.0.0.1:5099"). Read on every use.
        /// </summary>
        public const string ServerVariable = "ELRATRO_LICENSE_SERVER";

        /// <summary>Used when <see cref="ServerVariable"/> is not set. The real address is not known
        /// here, so this one never resolves.</summary>
        public const string DefaultLicenseServer = "https://license.elratro.invalid/";

        public static string LicenseServer =>
            Environment.GetEnvironmentVariable(ServerVariable) is { Length: > 0 } url ? url.Trim() : DefaultLicenseServer;

        /// <summary>The machine-wide licence file, beside the program.</summary>
        public static string LicenseFilePath { get; } = Path.Combine(AppContext.BaseDirectory, "license.lic");

        /// <summary>A licence server on this PC (a loopback address) is a test server.</summary>
        public static bool UsesTestServer(string serverUrl) =>
            Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri) && uri.IsLoopback;

        /// <summary>
        /// Appended to an unreachable-server message: a reminder to start the test server when one
        /// is in use, nothing otherwise.
        /// </summary>
        public static string UnreachableHint(string serverUrl) => UsesTestServer(serverUrl)
            ? " This PC uses the test licence server " + serverUrl.TrimEnd('/') + " - start it with Start-Test-License-Server.bat, or run Stop-Test-License-Server.bat to use the real licence server."
            : string.Empty;
    }
}
