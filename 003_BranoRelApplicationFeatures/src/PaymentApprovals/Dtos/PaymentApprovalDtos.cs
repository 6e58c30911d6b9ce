namespace BranoRel.Application.Features.PaymentApprovals.Dtos;

// ── Settings ──────────────────────────────────────────────────────────────────

public record PaymentApprovalSettingDto(Guid CompanyId, bool IsEnabled);

// ── Account-Group Options ─────────────────────────────────────────────────────

public record AccountGroupOptionDto(
    Guid   Id,
    string Name,
    Guid?  ParentGroupId,
    string? ParentGroupName,
    int    ImmediateLedgerCount);

// ── Creditor Groups ───────────────────────────────────────────────────────────

public record PaymentApprovalCreditorGroupsDto(
    IReadOnlyList<Guid>            SelectedAccountGroupIds,
    IReadOnlyList<AccountGroupOptionDto> AvailableGroups);

// ── Fund Provision ────────────────────────────────────────────────────────────

public record FundProvisionDto(
    Guid           LedgerId,
    string         LedgerName,
    string         GroupName,
    decimal        Balance,
    bool           IsOverdraftLedger,
    decimal?       CreditLimit,
    decimal        AvailableForPayment);

// ── Payable Supplier (creditor with pending bills) ────────────────────────────

public record PayableSupplierDto(
    Guid      LedgerId,
    string    LedgerName,
    string    GroupName,
    decimal   TotalPending,
    int       BillCount,
    DateOnly? EarliestDueDate,
    DateOnly? OldestBillDate,
    int?      OldestBillAgeDays);
