using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Notifications;

/// <summary>
/// A reusable message template assigned to one company. Placeholders in <see cref="TemplateText"/>
/// (e.g. {PartyName}, {Amount}, {VoucherNumber}, {PendingAmount}, {DueDate}) are replaced with
/// real voucher data at the moment a single voucher is sent or a Pending Bills reminder is
/// prepared - the same saved template is safe to reuse across many recipients.
/// </summary>
public class MessageTemplate : BaseAuditableEntity, ICompanyScoped
{
  public Guid CompanyId { get; private set; }

  public string Name { get; private set; } = null!;

  /// <summary>email / sms / wa-business / wa-personal / all.</summary>
  public string Channel { get; private set; } = "all";

  /// <summary>all, or a VoucherCategory name (Sales, Purchase, Receipt, Payment, ...).</summary>
  public string VoucherCategory { get; private set; } = "all";

  public string TemplateText { get; private set; } = null!;

  public bool IsDefault { get; private set; }

  private MessageTemplate()
  {
  }

  public MessageTemplate(Guid companyId, string name, string channel, string voucherCategory, string templateText, bool isDefault = false)
  {
    CompanyId = Guard.AgainstEmpty(companyId);
    Name = Guard.AgainstNullOrWhiteSpace(name);
    // Channel and category are trimmed and lower-cased, and blank becomes "all", so a lookup can
    // compare them exactly; "Sales" is stored as "sales".
    Channel = string.IsNullOrWhiteSpace(channel) ? "all" : channel.Trim().ToLowerInvariant();
    VoucherCategory = string.IsNullOrWhiteSpace(voucherCategory) ? "all" : voucherCategory.Trim().ToLowerInvariant();
    TemplateText = Guard.AgainstNullOrWhiteSpace(templateText);
    IsDefault = isDefault;
  }

  public void Update(string name, string channel, string voucherCategory, string templateText, bool isDefault)
  {
    Name = Guard.AgainstNullOrWhiteSpace(name);
    Channel = string.IsNullOrWhiteSpace(channel) ? "all" : channel.Trim().ToLowerInvariant();
    VoucherCategory = string.IsNullOrWhiteSpace(voucherCategory) ? "all" : voucherCategory.Trim().ToLowerInvariant();
    TemplateText = Guard.AgainstNullOrWhiteSpace(templateText);
    IsDefault = isDefault;
  }

  /// <summary>
  /// Only this row's flag changes; other templates that are also marked default keep their flag.
  /// </summary>
  public void SetDefault(bool isDefault) => IsDefault = isDefault;
}
