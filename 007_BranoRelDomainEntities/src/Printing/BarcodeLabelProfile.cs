/*
 * Holds a named, company-owned barcode label layout whose content is an opaque JSON string. The
 * constructor and Update both reject a blank name or blank JSON, so neither can become empty after
 * creation. IsDefault changes only through SetDefault, which touches this instance alone. Nothing
 * here clears the flag on other profiles of the same company.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Printing;

/// <summary>
/// Barcode stickers / tags: physical layout, margins, BarcodeLabelDefinition JSON (element ids + barcode option overrides).
/// </summary>
public class BarcodeLabelProfile : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public string Name { get; private set; }
    public string ConfigJson { get; private set; }

    private BarcodeLabelProfile()
    {
    }

    public BarcodeLabelProfile(Guid companyId, string name, string configJson)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
        ConfigJson = Guard.AgainstNullOrWhiteSpace(configJson, nameof(configJson));
    }

    public bool IsDefault { get; private set; }

    /// <summary>
    /// Both values are replaced together and stored untrimmed.
    /// </summary>
    public void Update(string name, string configJson)
    {
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
        ConfigJson = Guard.AgainstNullOrWhiteSpace(configJson, nameof(configJson));
    }

    public void SetDefault(bool isDefault) => IsDefault = isDefault;
}
