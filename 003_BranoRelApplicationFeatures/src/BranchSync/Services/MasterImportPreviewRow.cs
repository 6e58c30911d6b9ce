namespace BranoRel.Application.Features.BranchSync.Services;

/// <summary>One master of a package and what importing it here would do, with a short reason.</summary>
public sealed record MasterImportPreviewRow(string Kind, string Name, MasterImportAction Action, string Detail);
