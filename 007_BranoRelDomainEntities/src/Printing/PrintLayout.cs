using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Printing;

/// <summary>
/// User-designed print/report/label layout (one polymorphic entity for all kinds).
/// The designer/editor is chosen by Kind; the owning module links the saved PrintLayout id to its own
/// report/template. Tenant-scoped.
/// </summary>
public class PrintLayout : BaseAuditableEntity, ICompanyScoped
{
    /// <summary>
    /// A layout has no kind-specific fields; its contents live entirely in LayoutJson and are read
    /// according to Kind.
    /// </summary>
    public Guid CompanyId { get; private set; }
    public string Name { get; private set; }
    public string Kind { get; private set; } // PrintLayoutKind
    public bool IsActive { get; private set; } = true;

    /// <summary>Categories (ids from the client catalog, e.g. a report key) this saved layout is the DEFAULT for.</summary>
    public string? DefaultFor { get; private set; }

    public string LayoutJson { get; private set; }

    private PrintLayout()
    {
    }

    public PrintLayout(Guid companyId, string name, string kind, string layoutJson)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        // Update sets Name and LayoutJson, so the constructor reuses its checks and trimming.
        Update(name, layoutJson);
        Kind = Guard.AgainstNullOrWhiteSpace(kind, nameof(kind));
    }

    /// <summary>
    /// These limits are not enforced in this class.
    /// </summary>
    public const int NameMax = 120, DefaultForMax = 400;

    public void Update(string name, string layoutJson)
    {
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name)).Trim();
        LayoutJson = Guard.AgainstNullOrWhiteSpace(layoutJson, nameof(layoutJson));
    }

    /// <summary>
    /// Trims each entry, drops blanks and removes duplicates ignoring case while keeping the first
    /// spelling. An entry containing a comma would come back as two categories from
    /// DefaultCategories.
    /// </summary>
    public void SetDefaultFor(IEnumerable<string> categories)
    {
        // A null element in categories throws at Trim.
        var cleaned = categories.Select(c => c.Trim()).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        DefaultFor = cleaned.Count == 0 ? null : string.Join(",", cleaned);
    }

    public IReadOnlyList<string> DefaultCategories() =>
        !string.IsNullOrWhiteSpace(DefaultFor)
            ? DefaultFor.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : Array.Empty<string>();

    public void SetActive(bool active) => IsActive = active;
}
