/*
 * Issues and checks one-time six-digit pairing codes for LAN clients. Only one code exists at a
 * time: a new one replaces the old, a successful validation marks it used, and expiry or
 * InvalidateCurrentCode clears it. Every access to the code goes through a single lock.
 */
using System;
using System.Security.Cryptography;

namespace ElraTro.Desktop.Core.Lan;

public record LanPairingCode(string Code, DateTimeOffset CreatedAtUtc, DateTimeOffset ExpiresAtUtc)
{
    public bool IsExpired => DateTimeOffset.UtcNow > ExpiresAtUtc;
    public bool IsUsed { get; set; }
    public string? PairedClientMachineName { get; set; }
}

public record LanConnectedClient(
    string Id,
    string MachineName,
    string IpAddress,
    string UserName,
    string ClientVersion,
    DateTimeOffset ConnectedAtUtc)
{
    /// <summary>
    /// Starts at the connection time, so a new client counts as active until the timeout passes
    /// without a heartbeat.
    /// </summary>
    public DateTimeOffset LastHeartbeatUtc { get; set; } = ConnectedAtUtc;

    /// <summary>
    /// A gap exactly equal to the timeout still counts as active.
    /// </summary>
    public bool IsActive(TimeSpan timeout) => (DateTimeOffset.UtcNow - LastHeartbeatUtc) <= timeout;
}

public class LanPairingService : ILanPairingService
{
    private readonly object _lock = new();
    private LanPairingCode? _currentCode;

    public LanPairingCode GeneratePairingCode(TimeSpan? validity = null)
    {
        lock (_lock)
        {
            // Cryptographically secure 6-digit number
            int num = RandomNumberGenerator.GetInt32(100000, 1000000);
            string codeStr = num.ToString("D6");
            
            var now = DateTimeOffset.UtcNow;
            // Validity defaults to five minutes.
            _currentCode = new LanPairingCode(codeStr, now, now.Add(validity ?? TimeSpan.FromMinutes(5)));
            return _currentCode;
        }
    }

    public LanPairingCode? CurrentActiveCode
    {
        get
        {
            lock (_lock)
            {
                // An expired code is dropped when read, so callers get null instead.
                if (_currentCode != null && _currentCode.IsExpired)
                {
                    _currentCode = null;
                }
                return _currentCode;
            }
        }
    }

    public bool ValidatePairingCode(string code, string clientMachineName)
    {
        if (string.IsNullOrWhiteSpace(code)) return false;
        
        lock (_lock)
        {
            if (_currentCode == null || _currentCode.IsExpired || _currentCode.IsUsed)
            {
                return false;
            }

            // A wrong code does not use up the current one, so it can be retried until it expires.
            if (string.Equals(_currentCode.Code.Trim(), code.Trim(), StringComparison.Ordinal))
            {
                _currentCode.IsUsed = true;
                _currentCode.PairedClientMachineName = clientMachineName;
                return true;
            }
            
            return false;
        }
    }

    public void InvalidateCurrentCode()
    {
        lock (_lock)
        {
            _currentCode = null;
        }
    }
}
