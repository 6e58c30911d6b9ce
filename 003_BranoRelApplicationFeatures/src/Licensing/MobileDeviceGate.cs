using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Licensing;

/// <summary>
/// Counts the distinct phones signed in through the phone app, against the
/// <c>mobile_devices</c> cap on the licence. A phone is recorded when someone signs in and kept
/// on the register until an administrator removes it.
/// </summary>
public sealed class MobileDeviceGate
{
    /// <summary>
    /// The stable refusal code the phone app reads off the response. The client keys off the code,
    /// not the wording.
    /// </summary>
    public const string RefusalCode = "MOBILE_DEVICE_LIMIT";

    private readonly IApplicationDbContext _db;
    private readonly ILicenseGuard _license;

    public MobileDeviceGate(IApplicationDbContext db, ILicenseGuard license)
    {
        _db = db;
        _license = license;
    }

    /// <summary>
    /// Turns the client's device identifier into the fixed-length form the table is indexed on. An
    /// identifier that is blank, or outside eight to two hundred characters, is treated as one that
    /// was not sent at all — accepted and left out of the count — so a client that fails to send
    /// one, or sends nonsense, is not locked out. <see langword="null"/> means "do not count this".
    /// </summary>
    public static string? KeyOf(string? deviceId)
    {
        var id = (deviceId ?? string.Empty).Trim();
        // Length is measured after trimming, so "  abcdefg  " counts as seven characters and is
        // left out of the count.
        if (id.Length < 8 || id.Length > 200)
        {
            return null;
        }
        // SHA-256 always gives 32 bytes, so the key is 64 lowercase hex characters whatever the
        // identifier's length. The check and the record both build it here, so the same phone
        // always yields the same key.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant();
    }

    /// <summary>The limit wording the refusal reason quotes, matching the rest of the licence sentences.</summary>
    public static string LimitText(int? limit) =>
        limit is null ? "not limited"
        : limit == 0 ? "the mobile app is not included in this licence"
        : limit == 1 ? "1 mobile device"
        : $"{limit} mobile devices";

    /// <summary>
    /// Turns a phone away when it was removed, or when it is not on the register and the register
    /// is full — the check the phone app's sign-in asks. <paramref name="deviceId"/> is the
    /// identifier the phone sent on that request.
    /// </summary>
    public async Task EnsureAllowedAsync(string? deviceId, CancellationToken ct)
    {
        var key = KeyOf(deviceId);
        if (key is null)
        {
            return;
        }

        var found = await _db.MobileDevices.AsNoTracking().FirstOrDefaultAsync(d => d.DeviceKey == key, ct);

        // An administrator removed this one; letting it back in is decided in the admin area.
        if (found?.RemovedAtUtc is not null)
        {
            throw new ForbiddenException(
                "This phone was removed from the licence's mobile devices. Ask your administrator to allow it again " +
                "(Help & Support > Mobile devices, or Help > License on the desktop).", RefusalCode);
        }

        // Already on the register: let it in — otherwise a licence that lowers its count, or one
        // that has simply filled, would lock out the phones already in use.
        if (found is not null)
        {
            return;
        }

        var limit = _license.MobileDeviceLimit;
        // With no limit on the licence, any number of phones may sign in.
        if (limit is null)
        {
            return;
        }

        // Zero gets its own wording because the app is not licensed at all, rather than the
        // allowance being full.
        if (limit == 0)
        {
            throw new ForbiddenException(
                "The mobile app is not included in your licence. Ask your ElraTro provider to add mobile devices to it.",
                RefusalCode);
        }

        // Removed rows stay in the table but do not take up a place.
        var registered = await _db.MobileDevices.CountAsync(d => d.RemovedAtUtc == null, ct);
        // The comparison is >= because this phone would add one more place. With a limit of 3 and
        // 3 registered, a fourth phone is refused.
        if (registered >= limit)
        {
            throw new ForbiddenException(
                $"All {LimitText(limit)} of your licence are in use. Remove a phone " +
                "that is no longer used (Help & Support > Mobile devices, or Help > License on the desktop), or ask your ElraTro provider for more.", RefusalCode);
        }
    }

    /// <summary>
    /// Records the phone against the register, when the identifier it sent is usable. A lost race
    /// for the same identifier is ignored rather than failing a sign-in that had already been allowed.
    /// </summary>
    public async Task RecordAsync(string? deviceId, string? deviceName, Guid userId, string userName, CancellationToken ct)
    {
        var key = KeyOf(deviceId);
        if (key is null)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // This read is tracked, unlike the one in the check, because the row is changed and saved
        // below.
        var device = await _db.MobileDevices.FirstOrDefaultAsync(d => d.DeviceKey == key, ct);
        device ??= _db.MobileDevices.Add(new MobileDevice(key, deviceName, now)).Entity;
        // This runs for new and existing rows alike, passing this sign-in's user, device name and
        // time.
        device.Seen(userId, userName, deviceName, now);

        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // Another sign-in from the same phone was recording at the same moment; the register
            // already has it, which is all that was wanted.
        }
    }

    /// <summary>Every phone that has been signed in to this licence, removed ones included.</summary>
    public async Task<MobileDevicesDto> ListAsync(CancellationToken ct)
    {
        // Ordering happens in memory after loading. False sorts before true, so active phones come
        // first, and within each group the most recently seen comes first.
        var rows = (await _db.MobileDevices.AsNoTracking().ToListAsync(ct))
            .OrderBy(d => d.RemovedAtUtc is not null)
            .ThenByDescending(d => d.LastSeenUtc)
            .Select(d => new MobileDeviceDto(
                d.Id, d.Name, d.LastUserName, d.FirstSeenUtc, d.LastSeenUtc,
                d.RemovedAtUtc is null, d.RemovedAtUtc, d.RemovedBy))
            .ToList();

        var limit = _license.MobileDeviceLimit;
        return new MobileDevicesDto(limit, rows.Count(r => r.IsActive), LimitText(limit), rows);
    }

    /// <summary>
    /// An administrator taking a phone off the register. That phone cannot sign in again until it
    /// is allowed again.
    /// </summary>
    public async Task<MobileDevicesDto> RemoveAsync(Guid id, string by, CancellationToken ct)
    {
        var device = await _db.MobileDevices.FirstOrDefaultAsync(d => d.Id == id, ct)
            ?? throw new NotFoundException("Mobile device", id);

        // Removing an already removed phone changes nothing, so the first removal time and remover
        // are kept.
        if (device.RemovedAtUtc is null)
        {
            device.Remove(by, DateTimeOffset.UtcNow);
            await _db.SaveChangesAsync(ct);
        }
        return await ListAsync(ct);
    }

    /// <summary>
    /// Letting a removed phone sign in again. Refused when the allowance is already full by every
    /// phone that has not been taken off it.
    /// </summary>
    public async Task<MobileDevicesDto> AllowAsync(Guid id, CancellationToken ct)
    {
        var device = await _db.MobileDevices.FirstOrDefaultAsync(d => d.Id == id, ct)
            ?? throw new NotFoundException("Mobile device", id);

        if (device.RemovedAtUtc is not null)
        {
            var limit = _license.MobileDeviceLimit;
            // A limit of 0 always refuses, since any count is at least 0. No limit never refuses.
            if (limit is not null && await _db.MobileDevices.CountAsync(d => d.RemovedAtUtc == null, ct) >= limit)
            {
                throw new ConflictException(limit == 0
                    ? "The mobile app is not included in your licence."
                    : $"All {LimitText(limit)} of your licence are in use. Remove another phone first.");
            }

            device.Allow();
            await _db.SaveChangesAsync(ct);
        }
        return await ListAsync(ct);
    }
}
