/*
 * Stores a company's salesman with a required name, an optional code, phone and email, and an
 * IsActive flag that starts true. Update replaces all four text fields at once, so passing null
 * clears an optional field. Deactivate and Activate change only the flag.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// Salesman master. Soft deactivate only.
/// </summary>
public class Salesman : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }

    public string Name { get; private set; } = null!;

    public string? Code { get; private set; }

    public string? PhoneNumber { get; private set; }

    public string? Email { get; private set; }

    public bool IsActive { get; private set; } = true;

    private Salesman() { }

    public Salesman(Guid companyId, string name, string? code, string? phoneNumber, string? email)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
        // The optional values are stored as given, with no trimming and no conversion of blank
        // text to null.
        Code = code;
        PhoneNumber = phoneNumber;
        Email = email;
    }

    public void Update(string name, string? code, string? phoneNumber, string? email)
    {
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
        Code = code;
        PhoneNumber = phoneNumber;
        Email = email;
    }

    public void Deactivate() => IsActive = false;

    public void Activate() => IsActive = true;
}
