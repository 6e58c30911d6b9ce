using MediatR;

namespace BranoRel.Application.Features.Designer.Layouts;

// Nothing is read from the database: the templates are built in code.
public record GetPrintLayoutTemplatesQuery : IRequest<IReadOnlyList<PrintLayoutTemplateDto>>;

public class GetPrintLayoutTemplatesQueryHandler
    : IRequestHandler<GetPrintLayoutTemplatesQuery, IReadOnlyList<PrintLayoutTemplateDto>>
{
    /// <summary>
    /// Returns the same in-code templates for every company, without any company scope.
    /// </summary>
    public Task<IReadOnlyList<PrintLayoutTemplateDto>> Handle(GetPrintLayoutTemplatesQuery request, CancellationToken ct)
        => Task.FromResult(PrintLayoutTemplates.All());
}
