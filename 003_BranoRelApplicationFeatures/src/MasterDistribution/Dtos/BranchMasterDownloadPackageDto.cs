namespace BranoRel.Application.Features.MasterDistribution.Dtos;

/// <summary>The master package payload a branch device downloads and applies.</summary>
public record BranchMasterDownloadPackageDto(
    Guid PackageId,
    long PackageNumber,
    string Title,
    string ChecksumSha256,
    DateTimeOffset PublishedAtUtc,
    string PayloadJson);
