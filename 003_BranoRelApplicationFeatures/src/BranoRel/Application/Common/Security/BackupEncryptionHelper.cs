using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BranoRel.Application.Features.Companies.Dtos;
using FluentValidation;

namespace BranoRel.Application.Common.Security;

/// <summary>
/// Password-based encryption for the single-document company backup format.
///
/// <b>KDF iteration history (changes the bytes of every backup):</b>
/// legacy backups do not carry an <c>Iterations</c> property, so reads default to
/// 10 000 whenever it is absent (see <see cref="DecryptBackup"/>). New writes use
/// 310 000 (<see cref="CurrentIterations"/>). Raising the read default would break
/// every legacy backup.
/// </summary>
public static class BackupEncryptionHelper
{
    /// <summary>
    /// An empty or whitespace password always falls back to this value, on both encrypt and
    /// decrypt.
    /// </summary>
    public const string DefaultPassword = "connect";

    /// <summary>
    /// Case-insensitive property names let envelopes and backups whose JSON differs in casing still
    /// read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private const int EncKeySize  = 32;
    private const int AuthKeySize = 32;
    /// <summary>
    /// One PBKDF2 output of 64 bytes is split into two keys: bytes 0–31 are the AES-256 key and
    /// bytes 32–63 the HMAC key.
    /// </summary>
    private const int TotalKeySize = 64;
    private const int IvSize      = 16;
    private const int SaltSize    = 16;
    // KDF iteration policy: new writes use 310 000 (OWASP 2023 baseline for
    // PBKDF2-HMAC-SHA256). The read-path fallback stays at LegacyIterations — backups
    // without an Iterations field were written with it.
    private const int CurrentIterations = 310_000;  // encrypt/build default (NEW backups)
    /// <summary>
    /// Frozen value: changing it makes every backup written without an Iterations field unreadable.
    /// </summary>
    private const int LegacyIterations  = 10_000;   // backward-compat decrypt fallback (frozen)
    /// <summary>
    /// A cap on the iteration count read from a file, so a file cannot ask for a very long
    /// key-derivation run.
    /// </summary>
    private const int MaxAcceptedIterations = 2_000_000;
    /// <summary>
    /// 1 GiB limit on the entry size declared inside the zip.
    /// </summary>
    private const long MaxUnzippedBytes = 1024L * 1024L * 1024L;

    public static string EncryptBackup(CompanyBackupDto backup, string password = DefaultPassword)
    {
        var json = JsonSerializer.Serialize(backup, JsonOpts);
        return EncryptJson(json, password);
    }

    public static string EncryptJson(string plainJson, string password = DefaultPassword)
    {
        // Whitespace counts as no password, so an encryption done here can always be undone by
        // decrypting with an empty password.
        if (string.IsNullOrWhiteSpace(password)) password = DefaultPassword;

        // A new salt and IV for every call, so encrypting the same data twice gives different
        // bytes each time.
        var salt   = RandomNumberGenerator.GetBytes(SaltSize);
        var iv     = RandomNumberGenerator.GetBytes(IvSize);
        var keyAll = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            salt,
            CurrentIterations,
            HashAlgorithmName.SHA256,
            TotalKeySize);

        var encKey  = new byte[EncKeySize];
        var authKey = new byte[AuthKeySize];
        Buffer.BlockCopy(keyAll, 0,             encKey,  0, EncKeySize);
        Buffer.BlockCopy(keyAll, EncKeySize,    authKey, 0, AuthKeySize);

        using var aes = Aes.Create();
        aes.Key     = encKey;
        aes.IV      = iv;
        aes.Mode    = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var encryptor   = aes.CreateEncryptor();
        var plainBytes        = Encoding.UTF8.GetBytes(plainJson);
        var cipherBytes       = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

        // The MAC is computed over the ciphertext, so a wrong password or a damaged file is caught
        // before the decrypt step.
        using var hmac      = new HMACSHA256(authKey);
        var       hmacBytes = hmac.ComputeHash(cipherBytes);

        var envelope = new EncryptedBackupEnvelope
        {
            Format     = "ELRATRO_ENCRYPTED_BACKUP",
            Version    = "2.0",
            Algorithm  = "AES-256-CBC-HMAC-SHA256",
            Salt       = Convert.ToBase64String(salt),
            Iv         = Convert.ToBase64String(iv),
            Ciphertext = Convert.ToBase64String(cipherBytes),
            Checksum   = Convert.ToBase64String(hmacBytes),
            Iterations = CurrentIterations,
            Hint       = password == DefaultPassword
                         ? "Default encryption password is connect"
                         : "Protected with the password chosen when this backup was made"
        };

        // The envelope JSON goes out indented.
        return JsonSerializer.Serialize(envelope, JsonOpts);
    }

    /// <summary>
    /// If <paramref name="payload"/> is a base64 ZIP container (optionally as a
    /// <c>data:…;base64,</c> URL), pull the backup text out of it; otherwise hand the
    /// payload back unchanged.
    ///
    /// The entry read is <c>backup_data.elratro</c>, else the first <c>.elratro</c>
    /// entry, else the first <c>.json</c> entry other than the manifest; its declared
    /// size is checked against a limit before reading.
    /// </summary>
    public static string UnwrapZip(string payload)
    {
        // A data-URL prefix is removed up to the first comma; a data URL with no comma is returned
        // unchanged.
        var  z = payload;
        if (z.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            var comma = z.IndexOf(',');
            if (comma < 0) return payload;
            z = z[(comma + 1)..];
        }

        // "UEsDB" is how base64 text begins when the bytes start with a zip local-file header; any
        // other payload is passed back untouched.
        if (!z.StartsWith("UEsDB", StringComparison.Ordinal)) return payload;

        byte[] zipBytes;
        try { zipBytes = Convert.FromBase64String(z); }
        catch (FormatException)
        {
            throw new ValidationException("The backup .zip file could not be read (it is damaged or incomplete).");
        }

        try
        {
            using var archive = new ZipArchive(new MemoryStream(zipBytes), ZipArchiveMode.Read);
            var entry = archive.GetEntry("backup_data.elratro")
                        ?? archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(".elratro", StringComparison.OrdinalIgnoreCase))
                        ?? archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                                                               && !e.FullName.EndsWith("manifest.json", StringComparison.OrdinalIgnoreCase))
                        ?? throw new ValidationException("This .zip is not an ElraTro company backup (it has no backup_data.elratro inside).");

            // Length is the size the archive declares for the entry, checked before any inflating.
            if (entry.Length > MaxUnzippedBytes)
                throw new ValidationException("The backup inside the .zip is too large to restore here.");

            using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
            // Trimmed, so the text starts with "{" when it reaches the envelope check.
            return (reader.ReadToEnd()).Trim();
        }
        catch (InvalidDataException)
        {
            throw new ValidationException("The backup .zip file is damaged and cannot be opened.");
        }
    }

    public static CompanyBackupDto DecryptBackup(string payload, string password = DefaultPassword)
    {
        if (string.IsNullOrWhiteSpace(payload))
            throw new ValidationException("Backup payload is empty or invalid.");
        if (string.IsNullOrWhiteSpace(password)) password = DefaultPassword;

        var trimmed = UnwrapZip(payload.Trim());

        // A payload must both look like JSON and contain the marker to be treated as encrypted;
        // anything else goes to the plain-JSON path.
        if (trimmed.StartsWith("{", StringComparison.Ordinal) &&
            trimmed.Contains("ELRATRO_ENCRYPTED_BACKUP", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var envelope = JsonSerializer.Deserialize<EncryptedBackupEnvelope>(trimmed, JsonOpts);
                // A missing salt, IV or ciphertext is reported as malformed instead of failing
                // later inside the crypto code.
                if (envelope is null || string.IsNullOrWhiteSpace(envelope.Ciphertext) ||
                    string.IsNullOrWhiteSpace(envelope.Salt) || string.IsNullOrWhiteSpace(envelope.Iv))
                    throw new ValidationException("Invalid or malformed encrypted backup envelope.");

                var salt       = Convert.FromBase64String(envelope.Salt);
                var iv         = Convert.FromBase64String(envelope.Iv);
                var cipherBytes= Convert.FromBase64String(envelope.Ciphertext);

                // Backups without an Iterations field were KDF-run at exactly 10k;
                // never default this to CurrentIterations or those backups become undecryptable.
                var iterations = envelope.Iterations ?? LegacyIterations;
                // Rejects a zero, negative or over-cap value before any key derivation runs.
                if (iterations < 1 || iterations > MaxAcceptedIterations)
                    throw new ValidationException("Invalid or malformed encrypted backup envelope.");

                var keyAll = Rfc2898DeriveBytes.Pbkdf2(
                    Encoding.UTF8.GetBytes(password),
                    salt,
                    iterations,
                    HashAlgorithmName.SHA256,
                    TotalKeySize);

                var encKey  = new byte[EncKeySize];
                var authKey = new byte[AuthKeySize];
                Buffer.BlockCopy(keyAll, 0,          encKey,  0, EncKeySize);
                Buffer.BlockCopy(keyAll, EncKeySize, authKey, 0, AuthKeySize);

                // Every envelope that records its Iterations was written with a checksum, so one
                // of those without it is malformed. Only legacy envelopes (no Iterations) may lack
                // it; for those a wrong password surfaces as a CryptographicException on the CBC
                // decrypt below. When present the checksum must match.
                if (envelope.Iterations is not null && string.IsNullOrWhiteSpace(envelope.Checksum))
                    throw new ValidationException("Invalid or malformed encrypted backup envelope.");

                if (!string.IsNullOrWhiteSpace(envelope.Checksum))
                {
                    var expectedHmac = Convert.FromBase64String(envelope.Checksum);
                    using var hmac   = new HMACSHA256(authKey);
                    var computedHmac = hmac.ComputeHash(cipherBytes);
                    // FixedTimeEquals takes the same time wherever the bytes differ, so timing
                    // does not show how much of the MAC matched.
                    if (!CryptographicOperations.FixedTimeEquals(expectedHmac, computedHmac))
                        throw new ValidationException(
                            "Invalid backup encryption password. Please provide the correct password (default is 'connect').");
                }

                using var aes = Aes.Create();
                aes.Key     = encKey;
                aes.IV      = iv;
                aes.Mode    = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using var decryptor = aes.CreateDecryptor();
                var plainBytes      = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
                var json            = Encoding.UTF8.GetString(plainBytes);

                var restored = JsonSerializer.Deserialize<CompanyBackupDto>(json, JsonOpts);
                // A payload that decrypts but has no company name is refused as not a backup.
                if (restored?.Company is null || string.IsNullOrWhiteSpace(restored.Company.Name))
                    throw new ValidationException("Decrypted backup content is not a valid ConnectERP company backup.");

                return restored;
            }
            catch (CryptographicException)
            {
                throw new ValidationException(
                    "Invalid backup encryption password. Please provide the correct password (default is 'connect').");
            }
            catch (ValidationException)
            {
                // Rethrown as is, so the specific messages above are not replaced by the generic
                // one below.
                throw;
            }
            catch (Exception ex)
            {
                // Anything else, such as bad base64 or bad JSON, becomes a ValidationException
                // that carries the original message.
                throw new ValidationException($"Failed to decrypt backup: {ex.Message}");
            }
        }

        // Unencrypted fallback — plain CompanyBackupDto JSON.
        try
        {
            // Plain JSON is accepted only when it holds a named company; parse errors drop through
            // to the error below.
            var plainDto = JsonSerializer.Deserialize<CompanyBackupDto>(trimmed, JsonOpts);
            if (plainDto?.Company is not null && !string.IsNullOrWhiteSpace(plainDto.Company.Name))
                return plainDto;
        }
        catch
        {
            // Not plain JSON either — fall through to the error below.
        }

        throw new ValidationException(
            "The provided file is not a valid ConnectERP company backup or requires a valid decryption password (default: 'connect').");
    }

}
