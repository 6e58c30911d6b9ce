namespace BranoRel.Application.Features.TallyImport.Commands;

using BranoRel.Application.Features.TallyImport.Dtos;
using MediatR;

public partial class ImportTallyVouchersCommandHandler
    : IRequestHandler<ImportTallyVouchersCommand, TallyVouchersImportResultDto>
{
}
