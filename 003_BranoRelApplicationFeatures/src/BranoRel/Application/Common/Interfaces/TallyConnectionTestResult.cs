/*
 * Holds the outcome of a Tally connection test as an immutable record.
 */
namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Only OpenCompanies is declared non-nullable among the reference-typed fields.
/// </summary>
public record TallyConnectionTestResult(
    bool IsConnected,
    string? ActiveCompanyName,
    string? TallyVersion,
    IReadOnlyList<string> OpenCompanies,
    string? ErrorMessage);
