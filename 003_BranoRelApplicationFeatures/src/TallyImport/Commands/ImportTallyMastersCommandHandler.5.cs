using MediatR;
using BranoRel.Application.Features.TallyImport.Dtos;

namespace BranoRel.Application.Features.TallyImport.Commands;

public partial class ImportTallyMastersCommandHandler : IRequestHandler<ImportTallyMastersCommand, TallyMastersImportResultDto>
{
}
