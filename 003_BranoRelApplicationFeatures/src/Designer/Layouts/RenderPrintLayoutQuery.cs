using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>
/// A preview document for one layout, either the saved one (<c>LayoutId</c>) or
/// one given as <c>LayoutJson</c>, against vouchers or sample data.
/// </summary>
public record RenderPrintLayoutQuery(
    Guid CompanyId,
    Guid? LayoutId,
    string? LayoutJson,
    string? Kind,
    IReadOnlyList<Guid> VoucherIds,
    IReadOnlyList<DesignerLabelRequest> Labels,
    int SampleCount = 1) : IRequest<PrintLayoutRenderDto>, ICompanyScopedRequest;
