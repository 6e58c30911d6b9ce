/*
 * Bundles ledger rows under the single as-of date they were taken at.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Dtos;

public record NegativeLedgersDto(
    DateOnly AsOfDate,
    IReadOnlyList<NegativeLedgerLineDto> Lines);
