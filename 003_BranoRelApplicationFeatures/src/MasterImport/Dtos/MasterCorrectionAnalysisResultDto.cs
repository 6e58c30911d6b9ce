namespace BranoRel.Application.Features.MasterImport.Dtos;

/// <summary>What applying a set of corrections would change, worked out without saving.</summary>
public class MasterCorrectionAnalysisResultDto
{
    public string MasterType { get; set; } = string.Empty;
    public int TotalRows { get; set; }
    public int RecordsToUpdate { get; set; }
    public int RecordsUnchanged { get; set; }
    /// <summary>Rows whose record id matches no master of this company.</summary>
    public int SkippedNoMatch { get; set; }
    /// <summary>Rows with no record id that could not be matched by name either.</summary>
    public int SkippedNoId { get; set; }
    /// <summary>Rows naming a record an earlier row already names; only the first is applied.</summary>
    public int DuplicateConflicts { get; set; }
    /// <summary>Groups, units and other masters the corrections would create on the way.</summary>
    public List<string> MasterEntriesToCreate { get; set; } = new();
    /// <summary>How many records each field would change on.</summary>
    public Dictionary<string, int> FieldChangeCounts { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    /// <summary>A few of the changes, as "record: field 'old' → 'new'".</summary>
    public List<string> SampleChanges { get; set; } = new();
}
