namespace BranoRel.Application.Common.Security;

/// <summary>
/// A password-encrypted backup envelope (format produced by
/// <c>BackupEncryptionHelper.EncryptBackup</c>). The whole thing serializes to a
/// single JSON document; <c>BackupEncryptionHelper.DecryptBackup</c> recognizes one
/// by the <c>ELRATRO_ENCRYPTED_BACKUP</c> marker.
/// </summary>
/// <remarks>
/// <c>Salt</c>, <c>Iv</c>, <c>Ciphertext</c> and <c>Checksum</c> are base64 bytes:
/// <c>Salt</c> is the PBKDF2 salt, <c>Iv</c> is the AES-CBC IV (both fresh per backup), and
/// <c>Ciphertext</c> is the AES-256-CBC output. <c>Checksum</c> is an
/// HMAC-SHA256 over the ciphertext for a constant-time integrity check.
/// </remarks>
public class EncryptedBackupEnvelope
{
    /// <summary>
    /// Decrypting looks for this marker text to tell an encrypted envelope from plain backup JSON.
    /// </summary>
    public string Format    { get; set; } = "ELRATRO_ENCRYPTED_BACKUP";
    public string Version   { get; set; } = "2.0";
    public string Algorithm { get; set; } = "AES-256-CBC-HMAC-SHA256";
    public string Salt      { get; set; } = null!;
    public string Iv        { get; set; } = null!;
    public string Ciphertext{ get; set; } = null!;
    public string Checksum  { get; set; } = null!;
    /// <summary>
    /// Null marks a legacy envelope, which decryption reads as 10 000 iterations; this must stay
    /// nullable for that check to work.
    /// </summary>
    public int?   Iterations { get; set; }

    /// <summary>
    /// This hint is written into the file without encryption.
    /// </summary>
    public string Hint      { get; set; } = "Default encryption password is connect";
}
