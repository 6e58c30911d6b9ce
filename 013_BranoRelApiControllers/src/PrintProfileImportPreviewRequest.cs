namespace BranoRel.Api.Controllers;

/// <summary>
/// Carries the whole exported text file as one string in the JSON body. (Declared beside
/// PrintProfileImportController, which is left out of the build; PrintProfileFilesController takes it.)
/// </summary>
public record PrintProfileImportPreviewRequest(string FileText);
