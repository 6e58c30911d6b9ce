namespace BranoRel.Application.Features.MasterImport.Dtos;

/// <summary>One column of a master export or template: its key, header label and hints.</summary>
public class MasterExportFieldDefDto
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsRequired { get; set; }
    public bool IsNumeric { get; set; }
    /// <summary>The allowed values of a pick-list column; null for free text.</summary>
    public List<string>? EnumValues { get; set; }
}
