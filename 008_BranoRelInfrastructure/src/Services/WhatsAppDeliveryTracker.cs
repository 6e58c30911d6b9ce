using System.Collections.Concurrent;
using BranoRel.Application.Features.Notifications;

namespace BranoRel.Infrastructure.Services;

/// <summary>
/// <para>
/// Holds the outcome of recent WhatsApp messages, in memory, for the life of the API process.
/// </para>
/// <para>
/// Deliberately not a database table:
/// </para>
/// <list type="bullet">
///   <item>Delivery statuses only ever matter for a reminder that just went out — a restart
///         that loses them costs nothing that a table would preserve.</item>
///   <item>Status reports write here on every change; a table on that path would mean
///         several writes per message and clean-up for data nobody reads after a day.</item>
///   <item>Multi-tenant isolation is enforced by keying on <c>companyId</c>, so a status
///         arriving for one tenant can never be served to another.</item>
/// </list>
/// <para>
/// Capped at <see cref="MaxEntries"/> and recorded entries age out via <see cref="KeepFor"/> so a
/// long-running process can't grow this without bound.
/// </para>
/// </summary>
public sealed class WhatsAppDeliveryTracker : IWhatsAppDeliveryTracker
{
    private const int MaxEntries = 20_000;
    private static readonly TimeSpan KeepFor = TimeSpan.FromHours(24);

    private readonly Func<DateTimeOffset> _now;

    /// <summary>
    /// Production clock; the other constructor lets tests pass a fixed time.
    /// </summary>
    public WhatsAppDeliveryTracker() : this(() => DateTimeOffset.UtcNow) { }

    public WhatsAppDeliveryTracker(Func<DateTimeOffset> now) => _now = now;

    // Keyed on (company, message-id), so equal message ids of two companies never collide.
    private readonly ConcurrentDictionary<(Guid CompanyId, string MessageId), Entry> _entries = new();

    public void Accepted(Guid companyId, string messageId, string recipientPhone)
    {
        // Blank ids are ignored, since they could not be looked up later.
        if (string.IsNullOrWhiteSpace(messageId)) return;
        var now = _now();
        // A later Accepted never overwrites an existing entry, so a status report that arrived
        // first is kept.
        _entries.AddOrUpdate(
            (companyId, messageId),
            _ => new Entry("accepted", null, null, now, now),
            (_, existing) => existing);
        Trim(now);
    }

    /// <summary>
    /// Returns false only for a blank message id; a stale status that does not replace the stored
    /// one still returns true.
    /// </summary>
    public bool Report(Guid companyId, WhatsAppStatusReport report)
    {
        if (string.IsNullOrWhiteSpace(report.MessageId)) return false;
        var now = _now();
        // A report for an unknown id creates the entry, so reports arriving before Accepted are
        // still stored.
        _entries.AddOrUpdate(
            (companyId, report.MessageId),
            _ => new Entry(report.Status, report.ErrorCode, report.ErrorTitle, now, now),
            (_, existing) => WhatsAppStatus.Replaces(existing.Status, report.Status)
                ? existing with { Status = report.Status, ErrorCode = report.ErrorCode, ErrorTitle = report.ErrorTitle, UpdatedAt = now }
                : existing);
        Trim(now);
        return true;
    }

    public WhatsAppMessageStatusDto? Get(Guid companyId, string messageId, bool deliveryReportsOn)
    {
        if (!_entries.TryGetValue((companyId, messageId), out var entry)) return null;

        // Age counts from CreatedAt, not UpdatedAt, so an entry expires 24 hours after first sight
        // even if updated since.
        if (_now() - entry.CreatedAt > KeepFor)
        {
            _entries.TryRemove((companyId, messageId), out _);
            return null;
        }

        // A failure reason is built only for failed messages; other statuses return a null reason.
        var reason = entry.Status == "failed"
            ? WhatsAppStatus.Reason(entry.ErrorCode, entry.ErrorTitle)
            : null;

        return new WhatsAppMessageStatusDto(
            messageId, entry.Status, entry.ErrorCode, reason, entry.UpdatedAt, deliveryReportsOn);
    }

    /// <summary>
    /// Only runs its scans when over MaxEntries; expired entries below the cap are removed lazily
    /// by Get.
    /// </summary>
    private void Trim(DateTimeOffset now)
    {
        // Cheap to run on every write because the common case is "under the cap, do nothing".
        if (_entries.Count <= MaxEntries) return;

        // Removing during enumeration is allowed on ConcurrentDictionary and does not throw.
        foreach (var kv in _entries)
            if (now - kv.Value.CreatedAt > KeepFor) _entries.TryRemove(kv.Key, out _);

        if (_entries.Count <= MaxEntries) return;

        // Still over — evict the oldest. O(n log n) on a rare path beats an ordered structure
        // on the common one.
        foreach (var victim in _entries.OrderBy(kv => kv.Value.CreatedAt)
                                       .Take(_entries.Count - MaxEntries)
                                       .ToList())
            _entries.TryRemove(victim.Key, out _);
    }

    private sealed record Entry(
        string Status,
        int? ErrorCode,
        string? ErrorTitle,
        DateTimeOffset CreatedAt,
        DateTimeOffset UpdatedAt);
}
