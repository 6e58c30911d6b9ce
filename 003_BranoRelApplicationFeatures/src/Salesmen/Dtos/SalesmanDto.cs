/*
 * Flat read model of a salesman, including whether it is still active.
 */
namespace BranoRel.Application.Features.Salesmen.Dtos;
public record SalesmanDto(Guid Id, string Name, string? Code, string? PhoneNumber, string? Email, bool IsActive);
