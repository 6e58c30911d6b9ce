using BranoRel.Application.Features.Designer.Layouts;

namespace BranoRel.Api.Controllers;

// Bodies PrintLayoutsController takes. They were declared beside DesignerController, which is left out of
// the build (its designer queries, commands and layout entity exist in no part), and stand here as written there.

/// <summary>
/// The list of kinds this layout is the default for.
/// </summary>
public record SetLayoutDefaultsRequest(IReadOnlyList<string> DefaultFor);

/// <summary>
/// Kind and Scope are passed through unchanged to CheckFormulaQuery.
/// </summary>
public record CheckFormulaRequest(string Kind, string Formula, string Scope);

/// <summary>Preview render: real vouchers win, then explicit samples, then example labels (part 07).</summary>
public record RenderLayoutRequest(
    Guid? LayoutId,
    string? LayoutJson,
    string Kind,
    IReadOnlyList<Guid>? VoucherIds,
    IReadOnlyList<DesignerLabelRequest>? Labels,
    int? SampleCount);
