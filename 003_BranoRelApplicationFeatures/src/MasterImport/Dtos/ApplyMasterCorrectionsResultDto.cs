namespace BranoRel.Application.Features.MasterImport.Dtos;

/// <summary>What applying corrections to existing masters did.</summary>
public class ApplyMasterCorrectionsResultDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int RecordsUpdated { get; set; }
    /// <summary>Groups, units and other masters created on the way.</summary>
    public int MastersCreated { get; set; }
    public List<string> Warnings { get; set; } = new();
}
