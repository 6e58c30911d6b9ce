namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>
/// Single print-engine job — produced by <see cref="PrintLayoutEngine.BuildRenderJobAsync"/>. The
/// host injects <see cref="Html"/> into its viewer iframe verbatim. <see cref="PaperWidthMm"/>
/// + <see cref="PaperHeightMm"/> drive the <c>@page { size }</c> directive. <see cref="Copies"/>
/// is already baked into the HTML (each copy carries a <c>data-copy</c> index) so the host's
/// auto-print script can route to the right printer / print N times.
///
/// <para>
/// <paramref name="LayoutName"/> is included so the host can show a friendly tab title or
/// "Print Bills" caption without re-fetching the layout row.
/// </para>
/// </summary>
public record PrintLayoutRenderDto(
    string Html,
    decimal PaperWidthMm,
    decimal PaperHeightMm,
    int Copies,
    string LayoutName);
