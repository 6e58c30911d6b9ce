/*
 * Answers a designer catalog request for one layout kind. It returns that kind's data catalog,
 * every expression function name sorted alphabetically, and the default-category choices for the
 * kind.
 */
using BranoRel.Application.Features.Designer.Expressions;
using MediatR;

namespace BranoRel.Application.Features.Designer.Layouts;

public record GetDesignerCatalogQuery(string Kind) : IRequest<DesignerCatalogDto>;

public class GetDesignerCatalogQueryHandler : IRequestHandler<GetDesignerCatalogQuery, DesignerCatalogDto>
{
    public Task<DesignerCatalogDto> Handle(GetDesignerCatalogQuery request, CancellationToken ct)
    {
        // An unknown kind throws a validation error here, before any catalog part is built.
        var kind = PrintLayoutRules.NormaliseKind(request.Kind);
        return Task.FromResult(new DesignerCatalogDto(
            DesignerDataBuilder.Catalog(kind),
            DesignerExpression.FunctionNames.OrderBy(n => n).ToList(),
            PrintLayoutRules.ChoicesFor(kind)));
    }
}
