namespace BranoRel.Application.Features.MasterImport.Dtos;

/// <summary>One master dataset: its columns and, unless a template was asked for, its rows keyed by column label.</summary>
public class MasterExportDatasetDto
{
    public string MasterType { get; set; } = string.Empty;
    public List<MasterExportFieldDefDto> FieldDefs { get; set; } = new();
    public List<Dictionary<string, object?>> Rows { get; set; } = new();
}
