using MediatR;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>Aging / overdue for the selected branches: receivables or payables, summarised
/// one row per party with its balance split into due buckets.</summary>
public sealed record GetOwnerAgingQuery(
    System.Guid CompanyId,
    string Kind = "receivables",
    System.DateOnly? AsOf = null,
    List<System.Guid>? BranchIds = null,
    System.Guid? BranchId = null,
    List<int>? BucketDays = null) : IRequest<OwnerAgingDto>, ICompanyScopedRequest;

/// <summary>
/// One row per party; Total is reported alongside the buckets, which line up by position with the
/// labels.
/// </summary>
public sealed record OwnerAgingRowDto(
    System.Guid Id, string Name, string Detail,
    IReadOnlyList<decimal> Buckets,   // aligned with OwnerAgingDto.BucketLabels
    decimal Total,
    System.DateOnly? LastDate);

/// <summary>
/// TotalBuckets holds one sum per bucket label; BranchId echoes a single-branch selection and is
/// null otherwise.
/// </summary>
public sealed record OwnerAgingDto(
    string Kind,
    System.DateOnly AsOfDate,
    IReadOnlyList<string> BucketLabels,
    IReadOnlyList<OwnerAgingRowDto> Rows,
    IReadOnlyList<decimal> TotalBuckets,   // TOTAL of each bucket
    decimal Total,
    System.Guid? BranchId);
