using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Core;
using ElraTro.Licensing;
using Microsoft.Win32;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>Reads, activates, renews and retires the ElraTro license on this PC.</summary>
public sealed class AppLicenseService
{
    /// <summary>Whether licence checks are enforced.</summary>
    public static bool Enforce => true;

    /// <summary>Whether the client should be refusing to start right now.</summary>
    public bool IsLocked => Enforce && !Current.IsUsable;

    /// <summary>
    /// Placeholder until the first Check. It carries no license and only says nothing has been read
    /// yet.
    /// </summary>
    public LicenseCheck Current { get; private set; } = new() { State = LicenseState.NotActivated, Message = "Not checked yet." };

    public DateTime? CheckedAtUtc { get; private set; }

    /// <summary>Fired whenever <see cref="Current"/> is re-read, so the shell can refresh its banner.</summary>
    public event Action Changed;

    /// <summary>The full license blob as last read off disk, kept so it can be posted back to the server.</summary>
    public SignedLicense Signed { get; private set; }

    public MachineIdentity Machine => _machine.Value;

    public string AppVersion => AppInfo.Version;

    /// <summary>Reads the license file and decides what the client should do.</summary>
    public LicenseCheck Check()
    {
        try
        {
            // The machine-wide file wins. The per-user copy is read only when no machine-wide file
            // exists, which is the case when Save had to fall back to it.
            var path = File.Exists(LicenseEndpoints.LicenseFilePath) ? LicenseEndpoints.LicenseFilePath
                : File.Exists(UserLicensePath) ? UserLicensePath
                : null;

            if (path is null)
            {
                Signed = null;
                Current = new LicenseCheck { State = LicenseState.NotActivated, Message = "ElraTro is not activated on this PC." };
            }
            else
            {
                Signed = LicenseCodec.Deserialize(File.ReadAllText(path));
                var verified = LicenseCodec.Verify(Signed, LicensePublicKey.Parameters);
                var now = DateTime.UtcNow;

                // The watermark is the latest date recorded in any of the three stores. It is read
                // before this check writes a new one.
                Current = LicenseValidator.Evaluate(verified, Machine, now, ReadLastSeen());

                // Remember the latest date we have seen for a genuine license. That is what makes winding the clock
                // back stop paying off; it is only ever pushed forward.
                if (Current.State is not (LicenseState.Expired or LicenseState.Invalid))
                    WriteLastSeen(now);
            }
        }
        catch (Exception ex)
        {
            // Signed is not reset here. It keeps whatever the try block last assigned to it,
            // possibly the blob from an earlier read.
            Current = new LicenseCheck { State = LicenseState.Invalid, Message = "The license file could not be read: " + ex.Message };
        }

        // Changed fires after every check, failed ones included, so listeners always see the
        // latest Current.
        CheckedAtUtc = DateTime.UtcNow;
        Changed?.Invoke();
        return Current;
    }

    /// <summary>
    /// Lets only one RefreshAsync run at a time, so the background loop and the Refresh button
    /// never post two renewals together.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>How old the license token must be before an unforced refresh asks the server again.</summary>
    public static readonly TimeSpan RenewAfter = TimeSpan.FromHours(1);

    private static readonly string UserFolder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElraTro Pro");

    private static readonly string UserLicensePath = Path.Combine(UserFolder, "license.lic");

    private static readonly string LastSeenPath = Path.Combine(UserFolder, "license.seen");

    // Where this PC's machine-wide copy of the watermark is kept. A second, separate place, so that after the
    // per-user one is thrown away the copy on disk still tells the truth about the date.
    private static readonly string MachineLastSeenPath =
        Path.Combine(Path.GetDirectoryName(LicenseEndpoints.LicenseFilePath)!, "license.seen");

    /// <summary>
    /// Mixed into every Protect and Unprotect call. If this text changes, all stored dates stop
    /// decoding, read as null, and the watermark starts over.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ElraTro-license-seen-v1");

    // Under HKCU, not HKLM, so nothing here asks for administrator rights.
    private const string SeenRegistryKey = "Software\\ElraTro Pro";

    private const string SeenRegistryValue = "LicenseSeen";

    /// <summary>
    /// The fingerprint is collected once, on first use, even when several threads ask at the same
    /// moment.
    /// </summary>
    private readonly Lazy<MachineIdentity> _machine = new(MachineFingerprint.Collect, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Asks the server for a renewal and, if there is one, adopts it.
    /// <para><paramref name="force"/> distinguishes the two callers. <c>false</c> is the background loop, which only
    /// asks once the token is older than <see cref="RenewAfter"/>. <c>true</c> is the Refresh button, which ignores
    /// that and always asks.</para>
    /// </summary>
    /// <returns>A message when the server is unreachable or will not renew, <c>null</c> when there is nothing to report.</returns>
    public async Task<string> RefreshAsync(bool force)
    {
        await _gate.WaitAsync();
        try
        {
            if (Signed is null)
                Check();

            // Taken after any Check above, so the request posts the blob that was just read.
            var current = Signed;
            var verified = current is null ? null : LicenseCodec.Verify(current, LicensePublicKey.Parameters);
            if (current is null || verified is null)
                return "There is no license to renew on this PC.";

            // Without force, a token younger than RenewAfter is left alone.
            if (!force && DateTime.UtcNow - verified.IssuedAtUtc < RenewAfter)
                return null;

            // A 20-second limit keeps the background loop from hanging. Activation and
            // deactivation pass null instead.
            using var api = new LicenseApiClient(LicenseEndpoints.LicenseServer, TimeSpan.FromSeconds(20));
            var response = await api.RefreshAsync(new RefreshRequest
            {
                License = current,
                Machine = Machine,
                AppVersion = AppVersion,
            });

            // Passing the verified license lets Save keep a renewal of the same license even when
            // it is not usable.
            if (response.License is not null)
                return Save(response.License, verified);

            // The server says this license is gone for good. Retire the files and show the revoked state now
            // rather than at next launch.
            if (response.Revoked)
            {
                // Retire and Check leave Signed null and Current as NotActivated, since the files
                // are gone. The Revoked state below replaces that, and Changed fires again so the
                // banner shows it.
                Retire();
                Check();
                Current = new LicenseCheck
                {
                    State = LicenseState.Revoked,
                    License = verified,
                    Message = response.Error ?? "This license has been revoked.",
                };
                Changed?.Invoke();
            }

            // Null when the server sent no license and no error, even if it revoked the license.
            return response.Error;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Activates this PC with a license key, passing the one-time code once the server has asked for one.</summary>
    public async Task<ActivationOutcome> ActivateAsync(string key, string name, string phone, string email, string challengeId = null, string otp = null)
    {
        if (!LicenseKeyFormat.IsAcceptable(key))
            return new ActivationOutcome("That license key is not valid. It looks like ERPC-XXXXX-XXXXX-XXXXX-XXXXX.");

        // The key is checked in the form the user typed it, then sent in the form the server
        // expects.
        var request = Request(LicenseKeyFormat.ForServer(key), name, phone, email);
        request.ChallengeId = string.IsNullOrWhiteSpace(challengeId) ? null : challengeId;
        // Only the digits of the code are kept, so "123 456" is sent as "123456". A blank code
        // becomes null.
        request.Otp = string.IsNullOrWhiteSpace(otp) ? null : new string(otp.Where(char.IsDigit).ToArray());

        using var api = new LicenseApiClient(LicenseEndpoints.LicenseServer, null);
        var response = await api.ActivateAsync(request);

        if (response.License is not null)
            return new ActivationOutcome(Save(response.License));

        return new ActivationOutcome(response.Error ?? "Activation failed.", response.OtpRequired, response.ChallengeId, response.MaskedMobile);
    }

    /// <summary>Starts a trial on this PC.</summary>
    /// <returns>A message when the trial could not be started, <c>null</c> on success.</returns>
    public async Task<string> StartTrialAsync(string name, string phone, string email)
    {
        using var api = new LicenseApiClient(LicenseEndpoints.LicenseServer, null);
        // A trial is requested with an empty key.
        var response = await api.StartTrialAsync(Request(string.Empty, name, phone, email));

        return response.License is null
            ? response.Error ?? "The trial could not be started."
            : Save(response.License);
    }

    /// <summary>Sends a support request on behalf of this PC's license.</summary>
    public async Task<SupportResponse> SupportAsync(SupportRequest request)
    {
        if (Signed is null)
            Check();

        // Still null after Check means neither file exists or the file could not be parsed.
        if (Signed is null)
            return new SupportResponse { Error = "ElraTro is not activated on this PC, so it cannot reach the support desk. Call ElraTro support." };

        // These overwrite anything the caller put in License, Machine or AppVersion.
        request.License = Signed;
        request.Machine = Machine;
        request.AppVersion = AppVersion;

        using var api = new LicenseApiClient(LicenseEndpoints.LicenseServer, TimeSpan.FromSeconds(25));
        return await api.SupportAsync(request);
    }

    /// <summary>Releases this PC's seat on the server and retires the local license.</summary>
    /// <returns>A message when the server refused, <c>null</c> on success.</returns>
    public async Task<string> DeactivateAsync()
    {
        if (Signed is null)
            return "This PC is not activated.";

        using var api = new LicenseApiClient(LicenseEndpoints.LicenseServer, null);
        var response = await api.DeactivateAsync(new RefreshRequest
        {
            License = Signed,
            Machine = Machine,
            AppVersion = AppVersion,
        });

        // Only an error from the server stops retirement. Afterwards Check finds no file and
        // reports NotActivated.
        if (response.Error is not null)
            return response.Error;

        Retire();
        Check();
        return null;
    }

    /// <summary>Installs a license file chosen by the user.</summary>
    public string LoadFile(string path)
    {
        var signed = LicenseCodec.Deserialize(File.ReadAllText(path));
        // Save still verifies and evaluates the file, so an unusable file is refused without being
        // written.
        return signed is not null ? Save(signed) : "That is not an ElraTro license file.";
    }

    /// <summary>The code the user sends in for offline activation.</summary>
    public string MachineCode(string name, string phone, string email)
        => OfflineActivation.CreateMachineCode(Request(Current.License?.LicenseKey ?? string.Empty, name, phone, email));

    /// <summary>
    /// Blank contact fields are sent as null, and the rest are trimmed.
    /// </summary>
    private ActivationRequest Request(string key, string name, string phone, string email) => new()
    {
        LicenseKey = key,
        ContactName = string.IsNullOrWhiteSpace(name) ? null : name.Trim(),
        ContactPhone = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim(),
        ContactEmail = string.IsNullOrWhiteSpace(email) ? null : email.Trim(),
        Machine = Machine,
        Hardware = new Dictionary<string, string>
        {
            ["Computer"] = Environment.MachineName,
            ["Windows"] = Environment.OSVersion.VersionString,
        },
        AppVersion = AppVersion,
    };

    /// <summary>Writes a license to disk if it is usable here, then re-reads it.</summary>
    /// <returns>The reason it is not usable, or <c>null</c>.</returns>
    private string Save(SignedLicense signed, LicenseInfo renewalOf = null)
    {
        var info = LicenseCodec.Verify(signed, LicensePublicKey.Parameters);
        // Evaluated without the watermark, so a freshly issued file is judged on the current clock
        // alone.
        var check = LicenseValidator.Evaluate(info, Machine, DateTime.UtcNow, null);

        // A renewal of the license already on this PC is kept in some states even when it is not usable.
        var isRenewal = renewalOf is not null && info is not null && info.LicenseId == renewalOf.LicenseId
            && check.State is LicenseState.Valid or LicenseState.Grace or LicenseState.ReadOnly;

        if (!check.IsUsable && !isRenewal)
            return check.Message;

        var text = LicenseCodec.Serialize(signed);
        try
        {
            // If this folder is not writable, the catch below keeps the license per user. Any
            // other exception leaves this method.
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseEndpoints.LicenseFilePath)!);
            WriteAtomic(LicenseEndpoints.LicenseFilePath, text);
            // Once the machine-wide write succeeds, the per-user copy is removed so two different
            // licenses are never left side by side.
            if (File.Exists(UserLicensePath))
                File.Delete(UserLicensePath);
        }
        catch (UnauthorizedAccessException)
        {
            // No rights to the machine-wide folder: keep the license for this user instead.
            Directory.CreateDirectory(UserFolder);
            WriteAtomic(UserLicensePath, text);
        }

        Check();
        // A kept renewal that is not usable is written to disk and still reports its message.
        return check.IsUsable ? null : check.Message;
    }

    private static void Retire()
    {
        // Each file is renamed to .old, replacing any earlier .old. A failure on one path does not
        // stop the other.
        foreach (var path in new[] { LicenseEndpoints.LicenseFilePath, UserLicensePath })
        {
            try
            {
                if (File.Exists(path))
                    File.Move(path, path + ".old", true);
            }
            catch
            {
            }
        }
    }

    private static void WriteAtomic(string path, string text)
    {
        // Writing to a temporary file and moving it over the target means a reader never sees a
        // half-written license.
        var temp = path + ".tmp";
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        File.Move(temp, path, true);
    }

    /// <summary>The latest date recorded in any of the three places.</summary>
    private static DateTime? ReadLastSeen()
    {
        DateTime? latest = null;

        void Take(DateTime? value)
        {
            // Null values are skipped and the latest date wins.
            if (value is { } seen && (latest is null || seen > latest))
                latest = seen;
        }

        Take(Decode(ReadFile(LastSeenPath), DataProtectionScope.CurrentUser));
        // Sealed for the machine rather than the user, so any account on this PC can read this
        // copy. A copy that cannot be read or unsealed counts as absent.
        Take(Decode(ReadFile(MachineLastSeenPath), DataProtectionScope.LocalMachine));
        Take(Decode(ReadRegistry(), DataProtectionScope.CurrentUser));
        return latest;
    }

    private static void WriteLastSeen(DateTime nowUtc)
    {
        // The watermark only moves forward. An earlier clock leaves every store untouched.
        if (ReadLastSeen() is { } seen && seen >= nowUtc)
            return;

        // ToBinary keeps the Kind, so the date comes back as UTC. The result is 8 bytes.
        var bytes = BitConverter.GetBytes(nowUtc.ToBinary());

        // Each store is written on its own, so a failure in one still leaves the others updated.
        try
        {
            Directory.CreateDirectory(UserFolder);
            File.WriteAllBytes(LastSeenPath, ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser));
        }
        catch
        {
        }

        try
        {
            File.WriteAllBytes(MachineLastSeenPath, ProtectedData.Protect(bytes, Entropy, DataProtectionScope.LocalMachine));
        }
        catch
        {
        }

        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Registry.CurrentUser.CreateSubKey(SeenRegistryKey);
                key.SetValue(SeenRegistryValue, ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser), RegistryValueKind.Binary);
            }
        }
        catch
        {
        }
    }

    private static byte[] ReadFile(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch
        {
            return null;
        }
    }

    private static byte[] ReadRegistry()
    {
        try
        {
            if (!OperatingSystem.IsWindows())
                return null;

            using var key = Registry.CurrentUser.OpenSubKey(SeenRegistryKey);
            return key?.GetValue(SeenRegistryValue) as byte[];
        }
        catch
        {
            return null;
        }
    }

    private static DateTime? Decode(byte[] sealedBytes, DataProtectionScope scope)
    {
        if (sealedBytes is null)
            return null;

        try
        {
            // Reads the first 8 unsealed bytes back as the value that ToBinary produced.
            return DateTime.FromBinary(BitConverter.ToInt64(ProtectedData.Unprotect(sealedBytes, Entropy, scope), 0));
        }
        catch
        {
            return null;
        }
    }
}
