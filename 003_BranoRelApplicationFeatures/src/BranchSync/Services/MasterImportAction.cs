namespace BranoRel.Application.Features.BranchSync.Services;

/// <summary>Per-identity outcome of a master import preview.</summary>
public enum MasterImportAction { New, Update, Unchanged, Skip }
