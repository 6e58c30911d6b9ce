using System;

namespace ElraTro.Desktop.Core.Lan;

/// <summary>
/// Issues and checks the 6-digit pairing code (see <see cref="LanPairingService"/>).
/// </summary>
public interface ILanPairingService
{
    LanPairingCode GeneratePairingCode(TimeSpan? validity = null);
    bool ValidatePairingCode(string code, string clientMachineName);
}
