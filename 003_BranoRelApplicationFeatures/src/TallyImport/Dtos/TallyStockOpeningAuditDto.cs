/*
 * Pairs a mismatch count with a list of stock opening mismatch items.
 */
namespace BranoRel.Application.Features.TallyImport.Dtos;

public record TallyStockOpeningAuditDto(int Mismatched, List<TallyStockOpeningMismatchDto> Items);
