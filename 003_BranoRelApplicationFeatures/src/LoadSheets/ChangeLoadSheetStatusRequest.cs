/*
 * Carries a requested new load-sheet status as a plain string.
 */
namespace BranoRel.Application.Features.LoadSheets;

public record ChangeLoadSheetStatusRequest(string Status);
