using System;
using System.Collections.Generic;

namespace ElraTro.Desktop.Core.Lan;

/// <summary>
/// Represents a broadcast message advertising a LAN-capable desktop server.
/// </summary>
public record LanServerAdvertisement(
    string ServerName,
    string HostName,
    int Port,
    string Version,
    string InstanceId,
    bool IsSecure,
    IReadOnlyList<string> IPv4Addresses,
    DateTimeOffset BroadcastTimeUtc);
