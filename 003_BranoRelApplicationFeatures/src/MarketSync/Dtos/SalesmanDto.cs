namespace BranoRel.Application.Features.MarketSync.Dtos; public record MarketSalesmanDto(string Name, string Email, string? Phone, string Role, bool IsActive = true);
