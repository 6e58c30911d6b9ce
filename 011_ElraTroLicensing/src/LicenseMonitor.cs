using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElraTro.Licensing
{
    /// <summary>
    /// The licence as a companion program (Sync Center) sees it: the licence file on this PC,
    /// checked locally, and a check-in with the licence server that has the last word.
    /// </summary>
    public sealed class LicenseMonitor
    {
        /// <summary>The per-user licence file, kept when the program's folder is not writable.</summary>
        public static string UserLicenseFilePath { get; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElraTro Pro", "license.lic");

        /// <summary>An unforced check-in asks the server at most this often.</summary>
        public static readonly TimeSpan CheckInEvery = TimeSpan.FromHours(1);

        private readonly string _product;
        private readonly string _appVersion;
        private readonly string _serverUrl;
        private readonly TimeSpan? _timeout;
        private readonly Lazy<MachineIdentity> _machine = new(MachineFingerprint.Collect, LazyThreadSafetyMode.ExecutionAndPublication);
        private CheckInResponse _answer;
        private DateTime _lastAskedUtc = DateTime.MinValue;

        /// <summary>A null server URL means <see cref="LicenseEndpoints.LicenseServer"/>.</summary>
        public LicenseMonitor(string product, string appVersion, string serverUrl = null, TimeSpan? timeout = null)
        {
            _product = product;
            _appVersion = appVersion;
            _serverUrl = serverUrl ?? LicenseEndpoints.LicenseServer;
            _timeout = timeout;
            Server = Uri.TryCreate(_serverUrl, UriKind.Absolute, out var uri) ? uri : null;
        }

        /// <summary>The licence server's address; null when the configured one is not a valid URL.</summary>
        public Uri Server { get; }

        /// <summary>The licence file's own verdict, from the last check.</summary>
        public LicenseCheck Local { get; private set; } = new LicenseCheck { State = LicenseState.NotActivated, Message = "Not checked yet." };

        public DateTime? LastServerAnswerUtc { get; private set; }

        public string LastNetworkError { get; private set; }

        /// <summary>Usable when the local licence is, unless the server's last answer refused it.</summary>
        public bool IsUsable => Local.IsUsable && (_answer == null || IsOk(_answer));

        public string Summary => _answer != null && !IsOk(_answer)
            ? "The licence server refused this computer: " + (_answer.Message ?? _answer.Status)
            : Local.Message;

        /// <summary>
        /// Re-reads the licence file, then tells the server how this program is doing. Without
        /// <paramref name="force"/> the server is asked at most once every
        /// <see cref="CheckInEvery"/>. Without a licence file there is nothing to check in.
        /// </summary>
        public async Task CheckInAsync(string state, bool force = false, Guid? companyId = null, Guid? branchId = null, string branchCode = null)
        {
            var signed = CheckLocal();
            if (signed == null || (!force && DateTime.UtcNow - _lastAskedUtc < CheckInEvery)) return;

            _lastAskedUtc = DateTime.UtcNow;
            using var api = new LicenseApiClient(_serverUrl, _timeout);
            var response = await api.CheckInAsync(new CheckInRequest
            {
                Product = _product,
                AppVersion = _appVersion,
                License = signed,
                Machine = _machine.Value,
                State = state,
                CompanyId = companyId,
                BranchId = branchId,
                BranchCode = branchCode,
            }).ConfigureAwait(false);

            // No answer keeps the last one the server gave.
            if (response.NetworkError != null)
            {
                LastNetworkError = response.NetworkError;
                return;
            }

            LastNetworkError = null;
            LastServerAnswerUtc = DateTime.UtcNow;
            _answer = response;
        }

        private SignedLicense CheckLocal()
        {
            SignedLicense signed = null;
            try
            {
                var path = new[] { LicenseEndpoints.LicenseFilePath, UserLicenseFilePath }.FirstOrDefault(File.Exists);
                if (path == null)
                {
                    Local = new LicenseCheck { State = LicenseState.NotActivated, Message = "ElraTro is not activated on this PC." };
                    return null;
                }

                signed = LicenseCodec.Deserialize(File.ReadAllText(path));
                Local = LicenseValidator.Evaluate(LicenseCodec.Verify(signed, LicensePublicKey.Parameters), _machine.Value, DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                Local = new LicenseCheck { State = LicenseState.Invalid, Message = "The license file could not be read: " + ex.Message };
            }
            return signed;
        }

        private static bool IsOk(CheckInResponse answer) => string.Equals(answer.Status, "ok", StringComparison.OrdinalIgnoreCase);
    }
}
