/*
 * Tests whether a company's market API can be reached and returns the client's result. A non-blank
 * URL from the command is used with the command's key as given, so a missing key is not looked up;
 * a blank URL makes the handler read the company's stored sync configuration instead.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using Microsoft.EntityFrameworkCore;
using MediatR;

namespace BranoRel.Application.Features.MarketSync.Commands;

public class TestMarketConnectionCommandHandler : IRequestHandler<TestMarketConnectionCommand, MarketConnectionTestResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IMarketConnectClient _client;

    public TestMarketConnectionCommandHandler(IApplicationDbContext db, IMarketConnectClient client)
    {
        _db = db;
        _client = client;
    }

    public async Task<MarketConnectionTestResultDto> Handle(TestMarketConnectionCommand request, CancellationToken cancellationToken)
    {
        var url = request.MarketApiUrl ?? string.Empty;
        var key = request.MarketApiKey;

        if (string.IsNullOrWhiteSpace(url))
        {
            var config = await _db.MarketSyncConfigurations.AsNoTracking().FirstOrDefaultAsync(c => c.CompanyId == request.CompanyId, cancellationToken);
            // Without a stored configuration or URL, a fixed default URL is tested.
            url = config?.MarketApiUrl ?? "https://market.api.local";
            // A key sent in the command outranks the stored key; only a null key is filled.
            key ??= config?.MarketApiKey;
        }

        return await _client.TestConnectionAsync(url, key, cancellationToken);
    }
}
