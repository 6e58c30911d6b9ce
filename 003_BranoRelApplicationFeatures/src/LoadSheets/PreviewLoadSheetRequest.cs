namespace BranoRel.Application.Features.LoadSheets;

/// <summary>
/// Preview of a load-sheet being assembled, without persisting a sheet.
/// ExcludeLoadSheetId names a sheet whose current vouchers must not be double-counted.
/// </summary>
public record PreviewLoadSheetRequest(List<Guid> VoucherIds, Guid? ExcludeLoadSheetId = null);
