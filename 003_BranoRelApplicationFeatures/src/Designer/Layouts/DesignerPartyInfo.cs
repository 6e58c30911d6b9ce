namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>A single party (customer / supplier) record, shaped for the designer field map.</summary>
public sealed record DesignerPartyInfo(
    string? Address = null,
    string? State = null,
    string? PinCode = null,
    string? Phone = null,
    string? Gstin = null,
    string? Email = null,
    string? Pan = null,
    string? ContactPerson = null,
    int? CreditDays = null,
    decimal? CreditLimit = null,
    string? Salesman = null,
    string? Route = null,
    decimal? PreviousBalance = null,
    decimal? CurrentBalance = null);
