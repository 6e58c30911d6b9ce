using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.Licensing;

/// <summary>
/// A single mobile device row for the management screen.
/// </summary>
public sealed record MobileDeviceDto(
    Guid Id,
    string Name,
    string LastUserName,
    DateTimeOffset FirstSeenUtc,
    DateTimeOffset LastSeenUtc,
    bool IsActive,
    DateTimeOffset? RemovedAtUtc,
    string RemovedBy);

/// <summary>
/// Device limit, usage count and device list for the mobile device
/// management screen.
/// </summary>
public sealed record MobileDevicesDto(
    int? Limit,
    int InUse,
    string LimitText,
    IReadOnlyList<MobileDeviceDto> Devices);
