namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// One printable item row. The record does no arithmetic itself, so Amount is taken as given rather
/// than computed from Quantity and Rate. A null GstPercent or DiscountPercent is distinct from
/// zero, and FreeQuantity defaults to zero.
/// </summary>
public sealed record PrintItemLine(
    string    Name,
    string?   Hsn,
    decimal   Quantity,
    string    Unit,
    decimal   Rate,
    decimal?  GstPercent,
    decimal   Amount,
    string?   Note            = null,
    decimal?  DiscountPercent = null,
    decimal   FreeQuantity    = 0m);

/// <summary>
/// One row of a ledger statement, holding separate Debit and Credit values. The record enforces no
/// rule on how the two relate.
/// </summary>
public sealed record PrintLedgerLine(
    string   Particular,
    decimal  Debit,
    decimal  Credit,
    string?  Note = null);

/// <summary>
/// Business identity shown in a print header. Bank, UPI and logo fields are optional.
/// <see cref="LogoPath"/> is a local file path.
/// </summary>
public sealed record PrintCompany(
    string                        Name,
    IReadOnlyList<string>         AddressLines,
    string?                       Gstin,
    string?                       Phone,
    string?                       Email,
    string?                       State,
    string?                       BankName          = null,
    string?                       BankAccount       = null,
    string?                       BankIfsc          = null,
    string?                       BankBranch        = null,
    string?                       UpiId             = null,
    string?                       LogoPath          = null,
    // Indian business identifiers; the state code is the numeric GST state code.
    string?                       Pan               = null,
    string?                       Cin               = null,
    string?                       StateCode         = null,
    // Name attached to the UPI payment string. The legal/payment name often differs from
    // the short display name, so it lives here.
    string?                       UpiPayeeName      = null);
