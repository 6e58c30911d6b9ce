/*
 * Lists, creates, updates and deletes a company's ledgers, reads a ledger's pending bills, and
 * provides Ensure methods for fixed-purpose ledgers.
 */
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Shared.Pagination;

namespace ElraTro.Desktop.Client.Apis;

public interface ILedgersApi
{
    /// <summary>
    /// Results are paged, starting at page 1 with 100 ledgers per page; search is optional.
    /// </summary>
    Task<PagedList<LedgerDto>> GetAllAsync(
        Guid companyId,
        int page = 1,
        int pageSize = 100,
        string? search = null,
        CancellationToken ct = default);
    Task<LedgerDto> CreateAsync(Guid companyId, CreateLedgerCommand command, CancellationToken ct = default);
    Task<LedgerDto> UpdateAsync(Guid companyId, Guid id, UpdateLedgerCommand command, CancellationToken ct = default);
    /// <summary>
    /// Returns an int, not the deleted ledgers.
    /// </summary>
    Task<int> DeleteManyAsync(Guid companyId, IReadOnlyList<Guid> ids, CancellationToken ct = default);
    Task DeleteAsync(Guid companyId, Guid id, CancellationToken ct = default);

    /// <summary>
    /// asOfDate is optional; when it is null, no date is passed.
    /// </summary>
    Task<List<LedgerPendingBillDto>> GetPendingBillsAsync(
        Guid companyId,
        Guid ledgerId,
        DateOnly? asOfDate = null,
        CancellationToken ct = default);

    /// <summary>
    /// Each Ensure method takes only the company id and returns a single LedgerDto, except the GST
    /// method.
    /// </summary>
    Task<LedgerDto> EnsureRoundOffAsync(Guid companyId, CancellationToken ct = default);

    Task<LedgerDto> EnsurePurchaseAccountAsync(Guid companyId, CancellationToken ct = default);

    Task<LedgerDto> EnsureSalesAccountAsync(Guid companyId, CancellationToken ct = default);

    /// <summary>
    /// Returns its own EnsureGstLedgersResult type instead of a single LedgerDto.
    /// </summary>
    Task<EnsureGstLedgersResult> EnsureGstLedgersAsync(Guid companyId, CancellationToken ct = default);

    Task<LedgerDto> EnsureTdsPayableAsync(Guid companyId, CancellationToken ct = default);

    Task<LedgerDto> EnsureTcsPayableAsync(Guid companyId, CancellationToken ct = default);
}
