using BranoRel.Application.Features.Designer.Expressions;
using MediatR;

namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>
/// Compiles a Designer formula and says what it would say against the sample the Designer itself
/// renders — so the author sees <c>Caisse: 1,200.00</c> before they ever save the box.
/// </summary>
public record CheckDesignerFormulaQuery(string Kind, string Formula, string? Scope = null)
    : IRequest<DesignerFormulaCheckDto>;

/// <summary>
/// The grammar is shared (<see cref="DesignerExpression"/>); the formula is evaluated against the
/// Designer's sample data.
/// </summary>
public class CheckDesignerFormulaQueryHandler : IRequestHandler<CheckDesignerFormulaQuery, DesignerFormulaCheckDto>
{
    /// <summary>
    /// Parse failures return at once with no unknown fields and no preview; evaluation failures
    /// still report unknown fields and keep any preview unset.
    /// </summary>
    public Task<DesignerFormulaCheckDto> Handle(CheckDesignerFormulaQuery request, CancellationToken ct)
    {
        var kind = PrintLayoutRules.NormaliseKind(request.Kind);
        if (!DesignerExpression.TryParse(request.Formula ?? string.Empty, out var expression, out var parseError))
            return Task.FromResult(new DesignerFormulaCheckDto(false, parseError, Array.Empty<string>(), null));

        // Field keys match case-insensitively, so "total" and "Total" both count as known for this
        // kind.
        var known = DesignerDataBuilder.Catalog(kind).Select(f => f.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Unknown fields do not stop the preview; the formula is still evaluated, and the check
        // reports invalid only afterwards.
        var unknown = expression.Fields.Where(f => !known.Contains(f)).ToList();

        string? preview = null;
        try
        {
            IDesignerScope scope;
            // Labels have no lines, so the formula sees only the first sample label's fields.
            if (kind == "BarcodeLabel")
            {
                scope = new DesignerScope(DesignerDataBuilder.SampleLabels(1)[0].Fields, null, null);
            }
            else
            {
                var doc = DesignerDataBuilder.SampleDocument();
                var parent = new DesignerScope(doc.Fields,
                    doc.Items.Select(r => (IDesignerScope)new DesignerScope(r, null, null)).ToList(), null);

                // A line formula sees the first line of its scope.
                var lines = doc.RowsOf(request.Scope);
                // Only a recognised detail source with at least one sample line gets a line scope;
                // otherwise the formula falls back to the document scope.
                scope = request.Scope is not null && DetailSources.All.Contains(request.Scope.ToLowerInvariant()) && lines.Count > 0
                    ? new DesignerScope(lines[0], parent.Rows, parent)
                    : parent;
            }
            preview = DesignerExpression.ToText(expression.Evaluate(scope));
        }
        catch (DesignerExpressionException ex)
        {
            // An evaluation error is reported like a parse error, which makes the check invalid
            // even when every field is known.
            parseError = ex.Message;
        }

        return Task.FromResult(new DesignerFormulaCheckDto(
            parseError is null && unknown.Count == 0,
            parseError ?? (unknown.Count > 0 ? $"Unknown field: {string.Join(", ", unknown)}" : null),
            unknown,
            preview));
    }
}
