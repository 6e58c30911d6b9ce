namespace BranoRel.Application.Features.Contacts.Dtos;

/// <summary>A company contact (party), optionally linked to a ledger.</summary>
public record ContactDto(
    Guid Id,
    string Name,
    string? PhoneNumber,
    string? Email,
    string? Notes,
    Guid? LinkedLedgerId,
    bool OptInMarketing);
