/*
 * Holds two kinds of per-company quotation data: one settings row of defaults, and any number of
 * reusable terms templates. Both check the company when constructed. Both trim text, and blank
 * optional text is stored as null. The IsDefault flag on a template changes only through
 * SetDefault. Nothing in these classes clears the flag on other templates when one is set.
 */
using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// Company-level quotation preferences: the default validity for a quotation, the subject and
/// greeting pre-filled on its mail and the default bank ledger.
/// </summary>
public class QuotationSettings : BaseAuditableEntity, ICompanyScoped
{
    public const int DefaultValidityDaysFallback = 15;

    public const int MaxValidityDays = 365;

    public Guid CompanyId { get; private set; }

    /// <summary>
    /// A new settings row uses 15 days until Update is called.
    /// </summary>
    public int DefaultValidityDays { get; private set; } = DefaultValidityDaysFallback;

    public string? DefaultSubject { get; private set; }

    public string? DefaultGreeting { get; private set; }

    public Guid? DefaultBankLedgerId { get; private set; }

    private QuotationSettings()
    {
    }

    public QuotationSettings(Guid companyId)
    {
        if (companyId == Guid.Empty)
            throw new ArgumentException("Company is required.", nameof(companyId));

        CompanyId = companyId;
    }

    public void Update(int defaultValidityDays, string? defaultSubject, string? defaultGreeting, Guid? defaultBankLedgerId)
    {
        // The range is inclusive, from 0 to 365. Zero is accepted, while -1 or 366 throws before
        // any field is changed.
        if (defaultValidityDays < 0 || defaultValidityDays > MaxValidityDays)
            throw new ArgumentOutOfRangeException(nameof(defaultValidityDays),
                $"Validity must be between 0 and {MaxValidityDays} days.");

        DefaultValidityDays = defaultValidityDays;
        DefaultSubject = string.IsNullOrWhiteSpace(defaultSubject) ? null : defaultSubject.Trim();
        DefaultGreeting = string.IsNullOrWhiteSpace(defaultGreeting) ? null : defaultGreeting.Trim();
        // Guid.Empty is treated like null, so "no bank ledger" has a single stored form.
        DefaultBankLedgerId = defaultBankLedgerId == Guid.Empty ? null : defaultBankLedgerId;
    }
}

/// <summary>
/// A reusable block of quotation terms &amp; conditions (payment terms, delivery, validity...),
/// kept per company. One snippet may be marked as the default.
/// </summary>
public class QuotationTermTemplate : BaseAuditableEntity, ICompanyScoped
{
    public const int MaxTitleLength = 100;

    public const int MaxBodyLength = 4000;

    public Guid CompanyId { get; private set; }

    public string Title { get; private set; } = string.Empty;

    public string Body { get; private set; } = string.Empty;

    public bool IsDefault { get; private set; }

    private QuotationTermTemplate()
    {
    }

    public QuotationTermTemplate(Guid companyId, string title, string body)
    {
        if (companyId == Guid.Empty)
            throw new ArgumentException("Company is required.", nameof(companyId));

        CompanyId = companyId;
        // The constructor goes through Update, so a new template gets the same required-text
        // checks and trimming as an edit.
        Update(title, body);
    }

    public void Update(string title, string body)
    {
        // Both checks run before anything is assigned. A failed Update therefore leaves the
        // previous title and body in place.
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("A name for the terms is required.", nameof(title));
        if (string.IsNullOrWhiteSpace(body))
            throw new ArgumentException("The terms text is required.", nameof(body));

        Title = title.Trim();
        Body = body.Trim();
    }

    public void SetDefault(bool isDefault) => IsDefault = isDefault;
}
