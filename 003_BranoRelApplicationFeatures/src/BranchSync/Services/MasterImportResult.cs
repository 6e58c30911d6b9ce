namespace BranoRel.Application.Features.BranchSync.Services;

/// <summary>What a master package import did: the counts per outcome and any warnings.</summary>
public sealed record MasterImportResult(int Created, int Updated, int Unchanged, int Skipped, List<string> Warnings)
{
    public string Summary =>
        $"{Created} new, {Updated} updated, {Unchanged} already up to date" +
        (Skipped > 0 ? $", {Skipped} skipped." : ".");
}
