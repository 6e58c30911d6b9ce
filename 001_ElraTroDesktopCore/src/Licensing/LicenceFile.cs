using System;
using System.Globalization;

namespace ElraTro.Desktop.Core.Licensing;

/// <summary>
/// A signed licence as it is exported and imported (see <see cref="LicenceService"/>).
/// </summary>
public class LicenceFile
{
    public string CompanyGstin { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    /// <summary>Blank or "*" matches any machine.</summary>
    public string MachineFingerprint { get; set; } = string.Empty;
    public string Edition { get; set; } = string.Empty;
    public int SeatCount { get; set; }
    public DateTimeOffset IssuedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
    /// <summary>Base64 signature over <see cref="GetDataToSign"/>.</summary>
    public string Signature { get; set; } = string.Empty;

    /// <summary>Every field except the signature, in a fixed order, '|'-separated.</summary>
    public string GetDataToSign() => string.Join("|",
        CompanyGstin, CompanyName, MachineFingerprint, Edition,
        SeatCount.ToString(CultureInfo.InvariantCulture),
        IssuedAtUtc.ToString("O", CultureInfo.InvariantCulture),
        ExpiresAtUtc.ToString("O", CultureInfo.InvariantCulture));
}
