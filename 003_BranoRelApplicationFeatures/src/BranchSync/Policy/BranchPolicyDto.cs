namespace BranoRel.Application.Features.BranchSync.Policy;

/// <summary>
/// What the enforcement actually works with — an HQ flag and a Policy. Everyone
/// else carries the defaults, so an HQ user going through the same code path
/// sails through every gate without anyone writing an "if HQ" exception.
/// </summary>
public sealed record BranchPolicyDto(
    Guid BranchId,
    string? BranchCode,
    string? BranchName,
    bool IsHeadquarters,
    BranchPolicy Policy);
