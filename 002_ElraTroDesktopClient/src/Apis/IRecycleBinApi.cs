/*
 * Lists a company's deleted vouchers, ledgers and masters, and restores or purges them. Impact
 * queries can be run before a restore, and the whole bin can be emptied.
 */
using BranoRel.Application.Features.RecycleBin.Dtos;

namespace ElraTro.Desktop.Client.Apis;

public interface IRecycleBinApi
{
    Task<RecycleBinDto> GetRecycleBinAsync(Guid companyId, CancellationToken ct = default);

    /// <summary>
    /// acknowledgeWarnings defaults to true here; RestoreMasterAsync has no default for it.
    /// </summary>
    Task<RestoreResultDto> RestoreVoucherAsync(Guid companyId, Guid voucherId, bool acknowledgeWarnings = true, CancellationToken ct = default);
    Task<RestoreResultDto> RestoreLedgerAsync(Guid companyId, Guid ledgerId, bool acknowledgeWarnings = true, CancellationToken ct = default);
    /// <summary>
    /// Purge calls return the same RestoreResultDto type as restores.
    /// </summary>
    Task<RestoreResultDto> PurgeVoucherAsync(Guid companyId, Guid voucherId, CancellationToken ct = default);

    /// <summary>
    /// Returns the impact of restoring a voucher without restoring it.
    /// </summary>
    Task<VoucherRestoreImpactDto> GetVoucherRestoreImpactAsync(Guid companyId, Guid voucherId, CancellationToken ct = default);
    /// <summary>
    /// Masters are selected by a kind string together with an id.
    /// </summary>
    Task<MasterRestoreImpactDto> GetMasterRestoreImpactAsync(Guid companyId, string kind, Guid id, CancellationToken ct = default);
    Task<RestoreResultDto> RestoreMasterAsync(Guid companyId, string kind, Guid id, bool acknowledgeWarnings, CancellationToken ct = default);
    Task<RestoreResultDto> PurgeMasterAsync(Guid companyId, string kind, Guid id, CancellationToken ct = default);

    /// <summary>
    /// dryRun has no default, so every caller must choose whether the bin is really emptied.
    /// </summary>
    Task<EmptyRecycleBinResultDto> EmptyRecycleBinAsync(Guid companyId, bool dryRun, CancellationToken ct = default);
}
