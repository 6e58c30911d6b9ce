/*
 * Defines the request that carries a batch of branch sync events and validates it before handling.
 * Both ids must be set, at most 500 events may be sent, and each event needs an id, type,
 * operation, payload and checksum.
 */
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Dtos;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Commands;

public record IngestBranchSyncEventsCommand(
    Guid CompanyId, Guid BranchId, List<SyncPushEventDto> Events) : IRequest<BranchSyncPushResponse>, ICompanyScopedRequest;

public class IngestBranchSyncEventsCommandValidator : AbstractValidator<IngestBranchSyncEventsCommand>
{
    public IngestBranchSyncEventsCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.BranchId).NotEmpty();
        RuleFor(x => x.Events).NotNull();
        // The When guard skips reading Count on a null list, which NotNull already reports. A
        // batch of 501 fails with this message.
        RuleFor(x => x.Events.Count).LessThanOrEqualTo(500).When(x => x.Events != null).WithMessage("Send at most 500 events per request.");
        RuleForEach(x => x.Events).ChildRules(e =>
        {
            e.RuleFor(v => v.EventId).NotEmpty();
            e.RuleFor(v => v.EntityType).NotEmpty().MaximumLength(100);
            e.RuleFor(v => v.Operation).NotEmpty().MaximumLength(50);
            e.RuleFor(v => v.PayloadJson).NotEmpty();
            e.RuleFor(v => v.ChecksumSha256).NotEmpty();
        });
    }
}
