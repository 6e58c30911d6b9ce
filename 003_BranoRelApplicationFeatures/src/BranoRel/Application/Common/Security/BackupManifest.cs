namespace BranoRel.Application.Common.Security;

/// <summary>
/// Outer manifest of an encrypted backup ZIP — company identity, counts and timestamps only,
/// never the payload.</summary>
/// <remarks>
/// <para>This file is stored at the ZIP root as <c>manifest.json</c>. The encrypted backup
/// envelope is stored separately as <c>backup_data.elratro</c>.</para>
/// </remarks>
public class BackupManifest
{
    /// <summary>
    /// This format marker differs from the envelope's marker, so a manifest is never taken for an
    /// encrypted envelope.
    /// </summary>
    public string  Format               { get; set; } = "CONNECT_ERP_ENCRYPTED_ZIP_BACKUP";
    public string  Version              { get; set; } = "2.0";
    /// <summary>
    /// Naming the data file here lets a reader locate the payload from the manifest alone.
    /// </summary>
    public string  DataFileName         { get; set; } = "backup_data.elratro";
    public string  EncryptionAlgorithm  { get; set; } = "AES-256-CBC-HMAC-SHA256";
    public Guid    CompanyId            { get; set; }
    public string  CompanyName          { get; set; } = null!;
    public DateTime ExportedAtUtc       { get; set; }
    public int     MasterCount          { get; set; }
    public int     VoucherCount         { get; set; }
    /// <summary>
    /// Null means the backup records no last transaction.
    /// </summary>
    public DateTime? LastTransactionAtUtc { get; set; }
}
