/*
 * Two immutable records describe inter-branch transfers: one holds the full transfer with both
 * branches, and the other shows it from one branch's side.
 */
namespace BranoRel.Application.Features.InterBranchTransfers.Dtos;

/// <summary>
/// Line items arrive as a raw JSON string, not a typed list. The two voucher numbers are trailing
/// optional parameters that default to null, so construction can omit them.
/// </summary>
public record InterBranchTransferDto(
    Guid Id,
    Guid CompanyId,
    string TransferNumber,
    Guid SourceBranchId,
    string SourceBranchName,
    Guid DestinationBranchId,
    string DestinationBranchName,
    BranoRel.Domain.Enums.InterBranchTransferStatus Status,
    Guid RequestedByUserId,
    Guid? ApprovedByUserId,
    DateTimeOffset? ApprovedAtUtc,
    DateTimeOffset? DispatchedAtUtc,
    DateTimeOffset? ReceivedAtUtc,
    DateTimeOffset? ReconciledAtUtc,
    string ItemsJson,
    string? Notes,
    string? DiscrepancyNotes,
    Guid? SourceVoucherId,
    Guid? DestinationVoucherId,
    DateTimeOffset CreatedAtUtc,
    string? DispatchVoucherNumber = null,
    string? ReceiptVoucherNumber  = null
);

/// <summary>
/// Only the counterpart branch is named, alongside a Direction string, and the items come as a
/// typed TransferItemInput list.
/// </summary>
public record BranchTransferDocumentDto(
    Guid Id,
    string TransferNumber,
    string Direction,
    string CounterpartBranchCode,
    string CounterpartBranchName,
    BranoRel.Domain.Enums.InterBranchTransferStatus Status,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? DispatchedAtUtc,
    string? DispatchVoucherNumber,
    string? Notes,
    List<TransferItemInput> Lines
);
