/*
 * Records for paging branch recovery vouchers by sequence number, each carrying its HQ status and
 * JSON payload.
 */
namespace BranoRel.Application.Features.BranchSync;

public record BranchRecoveryPageDto(
    IReadOnlyList<BranchRecoveryItemDto> Items,
    long LastSequence,
    bool HasMore);

public record BranchRecoveryItemDto(
    long Sequence,
    Guid VoucherId,
    string HqStatus,
    string PayloadJson);
