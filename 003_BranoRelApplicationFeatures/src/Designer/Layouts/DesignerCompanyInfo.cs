namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>
/// Resolved company data for mapping company-scope fields. <see cref="LogoDataUrl"/> holds the
/// company logo as a data URL, or <c>null</c> when there is none.
/// </summary>
public sealed record DesignerCompanyInfo(
    string Name,
    string Address,
    string? State,
    string? PinCode,
    string? Phone,
    string? Email,
    string? Gstin,
    string? Pan,
    string? Cin,
    string? BankName,
    string? BankAccount,
    string? BankIfsc,
    string? BankBranch,
    string? UpiId,
    string? LogoDataUrl);
