using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.MultiBranch;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Notifications.Commands;

/// <summary>
/// Builds and appends a branch signature for voucher notifications; every query is scoped to the
/// given company.
/// </summary>
public static class BranchSignature
{
    public static async Task<string?> ForVoucherAsync(IApplicationDbContext db, Guid companyId, Guid? voucherId, CancellationToken ct)
    {
        if (voucherId is null)
        {
            return null;
        }

        var vid = voucherId.Value;
        // BranchId is nullable, so a missing voucher and a voucher with no branch both yield null
        // here.
        var bid = await db.Vouchers.AsNoTracking()
            .Where(v => v.Id == vid && v.CompanyId == companyId)
            .Select(v => v.BranchId).FirstOrDefaultAsync(ct);
        if (bid is null)
        {
            return null;
        }

        // Headquarters never signs, so messages from the main office go out without a signature.
        var b = await db.Branches.AsNoTracking()
            .Where(x => x.Id == bid && x.CompanyId == companyId && !x.IsHeadquarters)
            .Select(x => new { x.BranchName, x.City, x.PhoneNumber }).FirstOrDefaultAsync(ct);
        if (b is null || string.IsNullOrWhiteSpace(b.BranchName))
        {
            return null;
        }

        // City is dropped when the branch name already contains it, e.g. "Pune Central" in "Pune"
        // gives "— Pune Central" rather than "— Pune Central, Pune".
        var loc = string.IsNullOrWhiteSpace(b.City) || b.BranchName.Contains(b.City!, StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : ", " + b.City!.Trim();
        var ph = string.IsNullOrWhiteSpace(b.PhoneNumber) ? string.Empty : " · " + b.PhoneNumber!.Trim();
        return "— " + b.BranchName!.Trim() + loc + ph;
    }

    // Appends the signature on its own trailing line, unless it's blank or would blow a transport
    // length cap — in which case we return the message unchanged.
    // Skips if the message already contains the branch name (case-insensitive, leading "—" stripped) so
    // we never double-sign a final bill that already carries the branch header.
    public static string Apply(string message, string? signature, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(signature))
        {
            return message;
        }

        // The key is the branch name alone: "— Pune Central, Pune · 555" yields "Pune Central",
        // cut at the first comma or middle dot.
        var key = signature!.TrimStart('—', ' ').Split(new[] { ',', '·' }, 2)[0].Trim();
        if (key.Length > 0 && message.Contains(key, StringComparison.OrdinalIgnoreCase))
        {
            return message;
        }

        // Trailing whitespace is trimmed first so the signature sits on exactly one new line.
        var candidate = message.TrimEnd() + "\n" + signature;
        return candidate.Length <= maxLength ? candidate : message;
    }
}
