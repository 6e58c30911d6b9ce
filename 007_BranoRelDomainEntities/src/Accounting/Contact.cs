/*
 * Holds one contact for one company: a required name, an optional phone, email, notes and link to
 * a ledger, and a marketing opt-in flag. The public constructor and Update assign the same fields.
 * Only the constructor sets CompanyId, so a contact stays with the company it was created under.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

public class Contact : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public string Name { get; private set; } = null!;
    public string? PhoneNumber { get; private set; }
    public string? Email { get; private set; }
    public string? Notes { get; private set; }

    /// <summary>Optional link to a ledger for the full statement of account.</summary>
    public Guid? LinkedLedgerId { get; private set; }

    /// <summary>
    /// The initializer only matters where neither the public constructor nor Update runs. Both of
    /// those overwrite it with the caller's value.
    /// </summary>
    public bool OptInMarketing { get; private set; } = true;

    private Contact() { }

    public Contact(Guid companyId, string name, string? phoneNumber, string? email, string? notes,
        Guid? linkedLedgerId, bool optInMarketing)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
        PhoneNumber = phoneNumber;
        Email = email;
        Notes = notes;
        LinkedLedgerId = linkedLedgerId;
        OptInMarketing = optInMarketing;
    }

    /// <summary>
    /// Every editable field is replaced in one call, so passing null for phone, email, notes or
    /// ledger id clears the stored value rather than keeping it.
    /// </summary>
    public void Update(string name, string? phoneNumber, string? email, string? notes,
        Guid? linkedLedgerId, bool optInMarketing)
    {
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
        PhoneNumber = phoneNumber;
        Email = email;
        Notes = notes;
        LinkedLedgerId = linkedLedgerId;
        OptInMarketing = optInMarketing;
    }
}
