/*
 * Summarises one section's transaction count and total amount; the rate may be absent.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

public record TdsTcsSectionSummaryDto(string SectionLabel, int TransactionCount, decimal TotalAmount, decimal? RatePercent = null);
