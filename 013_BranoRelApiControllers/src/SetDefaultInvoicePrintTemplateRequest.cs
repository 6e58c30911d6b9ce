namespace BranoRel.Api.Controllers;

/// <summary>
/// Body for setting the default print template.
/// </summary>
public record SetDefaultInvoicePrintTemplateRequest(
    bool Sales,
    bool Purchase,
    bool Pos,
    bool? Receipt = null,
    bool? Payment = null,
    bool? Other = null,
    IReadOnlyList<string>? Documents = null);
