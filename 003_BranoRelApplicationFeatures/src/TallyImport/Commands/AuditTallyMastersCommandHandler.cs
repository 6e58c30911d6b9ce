using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using MediatR;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.TallyImport.Commands;

public partial class AuditTallyMastersCommandHandler : IRequestHandler<AuditTallyMastersCommand, TallyMastersAuditDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ILogger<AuditTallyMastersCommandHandler> _logger;

    public AuditTallyMastersCommandHandler(IApplicationDbContext db, ILogger<AuditTallyMastersCommandHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Immutable value pairing counts with net amounts; equality compares all four fields by value.
    /// </summary>
    private readonly record struct ErpActivity(int EnteredCount, decimal EnteredNet, int DeletedCount, decimal DeletedNet);
}
