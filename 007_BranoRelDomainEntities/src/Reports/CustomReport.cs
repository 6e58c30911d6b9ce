using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Reports;

/// <summary>
/// A saved report template - a filter chosen by whoever authored it, to be run again.
/// </summary>
public class CustomReport : BaseAuditableEntity, ICompanyScoped
{
    /// <summary>
    /// These limits are not applied in Update, which only trims.
    /// </summary>
    public const int NameMax = 120;
    public const int DescriptionMax = 500;

    public Guid CompanyId { get; private set; }
    /// <summary>Name as the author typed it.</summary>
    public string Name { get; private set; }
    /// <summary>Data set the template targets.</summary>
    public string Source { get; private set; }
    /// <summary>Optional free-text description.</summary>
    public string? Description { get; private set; }
    /// <summary>Filter definition as JSON.</summary>
    public string DefinitionJson { get; private set; }

    private CustomReport() { }

    /// <summary>
    /// Built through Update so a new template meets the same checks as an edit.
    /// </summary>
    public CustomReport(Guid companyId, string name, string source, string? description,
        string definitionJson)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        Update(name, source, description, definitionJson);
    }

    /// <summary>Replace the saved name, source, description and filter definition.</summary>
    public void Update(string name, string source, string? description, string definitionJson)
    {
        // Name and source must be non-blank and are stored trimmed.
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name)).Trim();
        Source = Guard.AgainstNullOrWhiteSpace(source, nameof(source)).Trim();
        // A blank description is stored as null rather than as empty text.
        Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        // The definition is stored as given, untrimmed; only blank input is refused here.
        DefinitionJson = Guard.AgainstNullOrWhiteSpace(definitionJson, nameof(definitionJson));
    }
}
