/*
 * Holds a numbering outcome: branch flag, prefix, suffix, types changed, warnings.
 */
namespace BranoRel.Application.Features.BranchSync.Numbering;

public sealed record BranchNumberingResult(
    bool IsBranch, string? Prefix, string? Suffix, int TypesChanged, IReadOnlyList<string> Warnings);
