namespace BranoRel.Application.Features.RecycleBin.Dtos;

/// <summary>
/// Grouped result of GET /api/v1/recycle-bin. The collections differ in shape (vouchers
/// carry series/date/party columns, ledgers carry group/balance columns) so the endpoint returns them
/// separately rather than as a forced union.
/// </summary>
public record RecycleBinDto(
    IReadOnlyList<RecycleBinVoucherDto> Vouchers,
    IReadOnlyList<RecycleBinLedgerDto> Ledgers,
    IReadOnlyList<RecycleBinMasterDto>? Masters = null);
