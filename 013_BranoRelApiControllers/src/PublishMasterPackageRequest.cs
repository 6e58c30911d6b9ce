namespace BranoRel.Api.Controllers;

/// <summary>Request body for publishing a built package to one or more branches.</summary>
public sealed record PublishMasterPackageRequest(
    List<Guid> BranchIds
);
