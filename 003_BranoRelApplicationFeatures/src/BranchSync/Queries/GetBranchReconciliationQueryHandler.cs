using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.BranchSync.Queries;

// --- DTOs ---

public record BranchSyncIssueDto(
    Guid EnvelopeId, string? VoucherNumber, string? VoucherType, DateOnly? VoucherDate,
    string Status, string? ErrorMessage, DateTimeOffset ReceivedAtUtc, int ApplyAttempts);

// --- Query ---

public record GetBranchReconciliationQuery(Guid CompanyId, Guid BranchId) : IRequest<BranchReconciliationReportDto>, ICompanyScopedRequest;
