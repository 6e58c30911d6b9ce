/*
 * Immutable records carrying master distribution data: one summarizes a package with its target
 * branch, status, checksum and delivery counts; the other describes one branch's delivery of a
 * package with its status, timestamps and any error.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.MasterDistribution.Dtos;

public record MasterDistributionPackageDto(
    Guid Id,
    Guid CompanyId,
    long PackageNumber,
    Guid? TargetBranchId,
    string? TargetBranchName,
    string Title,
    MasterPackageStatus Status,
    DateTimeOffset? PublishedAtUtc,
    string ChecksumSha256,
    int TotalDeliveries,
    int AcknowledgedDeliveries,
    DateTimeOffset CreatedAtUtc);

public record MasterBranchDeliveryDto(
    Guid Id,
    Guid PackageId,
    Guid BranchId,
    string BranchCode,
    string BranchName,
    MasterDeliveryStatus Status,
    DateTimeOffset? DeliveredAtUtc,
    DateTimeOffset? AcknowledgedAtUtc,
    string? ErrorMessage);
