/*
 * Stores one company's on/off switch for voucher approval, plus a list of creditor account group
 * ids kept as a single comma-joined string. SetCreditorAccountGroups writes that string and
 * GetCreditorAccountGroupIds parses it back, so the two must agree on the comma separator and the
 * Guid text format.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Payments;

/// <summary>
/// Per-company guard: when enabled, cash and bank vouchers require Accountant review before they count in the
/// ledger (pending / approved / rejected). When disabled, vouchers stay approved immediately.
/// </summary>
public class PaymentApprovalSetting : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public bool IsEnabled { get; private set; }
    public string? CreditorAccountGroupIdsCsv { get; private set; }

    private PaymentApprovalSetting()
    {
    }

    public PaymentApprovalSetting(Guid companyId)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
    }

    public void Update(bool isEnabled)
    {
        IsEnabled = isEnabled;
    }
    
    public void SetCreditorAccountGroups(IReadOnlyCollection<Guid> accountGroupIds)
    {
        // Empty Guids and duplicates are dropped before storing. For example [A, Empty, A, B] is
        // stored as "A,B". An empty result stores null rather than an empty string.
        var deduped = accountGroupIds
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();
        CreditorAccountGroupIdsCsv = deduped.Count == 0 ? null : string.Join(",", deduped);
    }

    /// <summary>
    /// A null or blank string yields an empty array, and segments that fail Guid.TryParse are
    /// skipped instead of throwing.
    /// </summary>
    public IReadOnlyList<Guid> GetCreditorAccountGroupIds() =>
        string.IsNullOrWhiteSpace(CreditorAccountGroupIdsCsv)
            ? Array.Empty<Guid>()
            : CreditorAccountGroupIdsCsv
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => Guid.TryParse(s, out var g) ? g : (Guid?)null)
                .Where(g => g.HasValue)
                .Select(g => g!.Value)
                .ToList();
}
