using BranoRel.Application.Features.TallyImport.Dtos;
using MediatR;

namespace BranoRel.Application.Features.TallyImport.Commands;

public partial class AuditTallyMastersCommandHandler : IRequestHandler<AuditTallyMastersCommand, TallyMastersAuditDto>
{
    /// <summary>
    /// Immutable value pairing counts with net amounts; equality compares all four fields by value.
    /// </summary>
    private readonly record struct ErpActivity(int EnteredCount, decimal EnteredNet, int DeletedCount, decimal DeletedNet);
}
