using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.AuditLogs.Queries;

/// <summary>
/// Turns one AuditLog row into reviewable field changes: values are resolved to
/// readable names, internal ids and cache/audit columns are dropped, and the
/// ones an administrator should look at (amounts, status, voucher number/date)
/// are flagged.
/// </summary>
public static class AuditChanges
{
    /// <summary>
    /// Enum values recorded as numbers surface with their humanised names.
    /// Applied at render time, so it holds for stored history as well.
    /// </summary>
    private static JsonElement? AsEnumName(JsonElement? e, Type type)
    {
        if (!IsNullish(e) && e!.Value.ValueKind == JsonValueKind.Number
            && e.Value.TryGetInt32(out var n))
        {
            // An integer with no matching enum member still renders, as its number in invariant
            // form.
            var label = Humanize(Enum.GetName(type, n) ?? n.ToString(CultureInfo.InvariantCulture));
            // Serialised and reparsed so the label travels as a JSON string element; cloned
            // because the document is not kept.
            return JsonDocument.Parse(JsonSerializer.Serialize(label)).RootElement.Clone();
        }
        return e;
    }

    /// <summary>
    /// Machine property names are PascalCase. Only names that look
    /// machine-cased are humanised; anything with a space is a label some
    /// column holds and is left alone.
    /// </summary>
    public static string Humanize(string name)
    {
        // Checked first so labels already readable are not rewritten by the patterns below.
        if (name.Contains(' '))
        {
            return name;
        }
        // "PartyLedgerId" -> "Party Ledger Id", "VoucherDate" -> "Voucher Date".
        // The second pattern splits an uppercase run only where a capitalised
        // word starts after it, so acronyms stay together.
        var spaced = Regex.Replace(name, "([a-z0-9])([A-Z])", "$1 $2");
        // "VATNumber" becomes "VAT Number" rather than splitting every capital.
        return Regex.Replace(spaced, "([A-Z]+)([A-Z][a-z])", "$1 $2");
    }

    private static Dictionary<string, JsonElement> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new();
        }
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A non-object root such as an array or scalar yields no fields rather than failing.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                ? doc.RootElement.EnumerateObject()
                    .ToDictionary(p => p.Name, p => p.Value.Clone(), StringComparer.Ordinal)
                : new();
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like an empty image, so the row still renders with
            // whatever the other side holds.
            return new();
        }
    }

    private static bool IsNullish(JsonElement? e) => e is null
        || e.Value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined;

    /// <summary>
    /// Renders a recorded value as administrators expect to read it:
    /// amounts Indian-grouped, dates dd-MMM-yyyy HH:mm in local time (audit is
    /// stored in UTC), booleans as Yes/No. Empty ids and empty values are
    /// null; a non-empty id that is not in the name map returns null with
    /// <paramref name="unnamedId"/> set.
    /// </summary>
    private static string? Show(JsonElement? e, IReadOnlyDictionary<Guid, string> names,
        out bool unnamedId)
    {
        unnamedId = false;
        if (IsNullish(e))
        {
            return null;
        }
        var v = e!.Value;
        switch (v.ValueKind)
        {
            case JsonValueKind.Number:
                // Numbers beyond decimal range fall back to their raw JSON text.
                return v.TryGetDecimal(out var d)
                    ? d.ToString("#,##0.####", India)
                    : v.GetRawText();
            case JsonValueKind.True:
                return "Yes";
            case JsonValueKind.False:
                return "No";
            case JsonValueKind.String
                when Guid.TryParse(v.GetString(), out var g):
                if (g == Guid.Empty)
                {
                    return null;
                }
                if (names.TryGetValue(g, out var found))
                {
                    return found;
                }
                unnamedId = true;
                return null;
            case JsonValueKind.String:
                var text = v.GetString();
                // Only strings holding a 'T' are treated as timestamps, so plain dates or
                // numeric-looking text stay as written; a value without an offset is read as UTC
                // before conversion.
                return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                           DateTimeStyles.AssumeUniversal, out var dt) && text!.Contains('T')
                    ? dt.ToLocalTime().ToString("dd-MMM-yyyy HH:mm", CultureInfo.InvariantCulture)
                    : text;
            default:
                return v.GetRawText();
        }
    }

    private static decimal? Num(JsonElement? e) => !IsNullish(e)
        && e!.Value.ValueKind == JsonValueKind.Number
        && e.Value.TryGetDecimal(out var d) ? d : null;

    /// <summary>Every id an audit row mentions, for batched name resolution.</summary>
    public static IEnumerable<Guid> IdsIn(IEnumerable<Log> logs) =>
        logs.SelectMany(l => Parse(l.BeforeJson).Values.Concat(Parse(l.AfterJson).Values))
            .Where(v => v.ValueKind == JsonValueKind.String
                && Guid.TryParse(v.GetString(), out _))
            .Select(v => Guid.Parse(v.GetString()!))
            .Where(g => g != Guid.Empty)
            .Distinct();

    // Columns that never say what was done to the record: keys, audit and
    // concurrency columns, sync bookkeeping.
    private static readonly HashSet<string> Noise = new(StringComparer.OrdinalIgnoreCase)
    {
        "Id", "CompanyId", "LastModifiedAtUtc", "LastModifiedByUserId", "CreatedAtUtc",
        "CreatedByUserId", "DeletedAtUtc", "DeletedByUserId", "IsDeleted", "RowVersion",
        "ConcurrencyStamp", "SecurityStamp", "IdempotencyKey", "Version", "SyncVersion",
        "UpdatedAtUtc"
    };

    // Voucher header fields that are skipped on an update when another edit of
    // the same voucher happened nearby. Deliberately excludes status and
    // amounts: those must always show.
    private static readonly HashSet<string> VoucherHeaderInEdited = new(StringComparer.OrdinalIgnoreCase)
    {
        "VoucherDate", "VoucherNumber", "Narration", "ReferenceNumber",
        "PartyLedgerId", "BuyerName"
    };
    // Fields whose change is always flagged for review.
    private static readonly HashSet<string> MajorFields = new(StringComparer.OrdinalIgnoreCase)
        { "Date", "VoucherDate", "Party", "PartyLedgerId", "Voucher No",
          "VoucherNumber", "Status" };

    /// <summary>
    /// Indian grouping puts separators after the first three digits then every two: 1234567.5 shows
    /// as 12,34,567.5.
    /// </summary>
    private static readonly CultureInfo India = CultureInfo.GetCultureInfo("en-IN");

    public sealed record Log(Guid Id, DateTimeOffset At, Guid? UserId, string? UserName,
        string EntityName, string EntityId, string Action, string? BeforeJson, string? AfterJson);

    /// <summary>
    /// <paramref name="recordName"/> is the record's own human-readable
    /// label, shown for a Deleted event.
    /// <paramref name="voucherEditedNearby"/> skips a voucher's header fields
    /// (see VoucherHeaderInEdited above) on an update.
    /// </summary>
    public static List<AuditChangeDto> Expand(Log log, string recordName,
        IReadOnlyDictionary<Guid, string> names, decimal majorPercent,
        bool voucherEditedNearby = false)
    {
        var changes = new List<AuditChangeDto>();
        switch (log.Action)
        {
            case "Deleted":
                // Deleted and Created rows report a single record-level line and ignore the JSON
                // images entirely.
                changes.Add(Of("Record", recordName, "Deleted", null, null, major: true));
                return changes;
            case "Created":
                changes.Add(Of("Record", null, "Created", null, null, major: false));
                return changes;
        }
        var before = Parse(log.BeforeJson);
        var after = Parse(log.AfterJson);
        // Fields in the before image come first in their recorded order, then fields only present
        // after, so each field is visited once.
        foreach (var field in before.Keys.Concat(after.Keys.Where(k => !before.ContainsKey(k))))
        {
            if (Noise.Contains(field) || (voucherEditedNearby
                && log.Action == "Updated" && log.EntityName == "Voucher"
                && VoucherHeaderInEdited.Contains(field)))
            {
                continue;
            }
            var fb = before.TryGetValue(field, out var x) ? (JsonElement?)x : null;
            var fa = after.TryGetValue(field, out var y) ? (JsonElement?)y : null;
            // Enum mapping runs before Show so numeric status values display as names and skip the
            // numeric diff below.
            if (EnumFields.TryGetValue(log.EntityName + "." + field, out var enumType))
            {
                fb = AsEnumName(fb, enumType);
                fa = AsEnumName(fa, enumType);
            }
            var b = Show(fb, names, out var unnamedB);
            var a = Show(fa, names, out var unnamedA);
            // A non-bitwise check would still be safe here because both Show calls already ran;
            // the out values are only read together.
            if (unnamedB | unnamedA)
            {
                // A non-empty reference id that has no name is not reported
                // as a changed fact.
                continue;
            }
            // Compared after formatting, so 1.0 and 1, or two instants that render to the same
            // minute, count as unchanged and are skipped.
            if (b == a)
            {
                continue;
            }
            var db = Num(fb);
            var da = Num(fa);
            decimal? diff = null, pct = null;
            // Checked against the raw property name, and also against display labels such as
            // "Voucher No".
            var major = MajorFields.Contains(field);
            if (db is not null || da is not null)
            {
                // A side that is missing or non-numeric counts as zero, so 1,500 appearing where
                // nothing was gives a diff of 1,500 and no percentage.
                var diffValue = (da ?? 0) - (db ?? 0);
                diff = diffValue;
                if ((db ?? 0) != 0)
                {
                    // Divides by the absolute old value so the sign follows the direction of
                    // change: -200 to -100 is +50%, 200 to 100 is -50%. Rounded to two places,
                    // midpoints away from zero.
                    pct = Math.Round(diffValue * 100 / Math.Abs(db ?? 0), 2, MidpointRounding.AwayFromZero);
                }
                // A value appearing or disappearing, or moving away from zero,
                // always surfaces; otherwise the percentage change decides.
                major |= db is null || da is null
                    || (db is 0
                        ? da is not 0
                        : Math.Abs(pct!.Value) >= majorPercent);
            }
            else if (log.Action == "Edited")
            {
                // A value that was set or cleared by an edit is flagged.
                if (b is null || a is null)
                {
                    major = true;
                }
            }
            // A status change to a cancelled state is always flagged.
            if (field.Equals("Status", StringComparison.OrdinalIgnoreCase)
                && a?.Contains("Cancel", StringComparison.OrdinalIgnoreCase) is true)
            {
                major = true;
            }
            changes.Add(Of(Humanize(field), b, a, diff, pct, major));
        }
        return changes;

        AuditChangeDto Of(string field, string? before, string? after,
            decimal? diff, decimal? pct, bool major) =>
            new(log.Id, log.At, log.UserId, log.UserName, log.EntityName, log.EntityId,
                recordName, log.Action, field, before, after, diff, pct, major);
    }

    // Properties whose enum values are recorded as raw numbers, keyed by
    // entity and property name.
    private static readonly Dictionary<string, Type> EnumFields = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Voucher.Status"] = typeof(VoucherStatus),
        ["Voucher.DeliveryStatus"] = typeof(DeliveryStatus)
    };
}
