/*
 * Checks whether Tally can be reached: the command carries an optional server URL, and the handler
 * passes it to the injected Tally client and copies the client's test outcome into the result DTO.
 */
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;

namespace BranoRel.Application.Features.TallyImport.Commands;

/// <summary>
/// Pings the Tally XML Gateway to confirm the ERP server can actually reach Tally.
/// </summary>
public record TestTallyConnectionCommand(string? TallyServerUrl) : IRequest<TallyConnectionTestResultDto>;

public class TestTallyConnectionCommandHandler : IRequestHandler<TestTallyConnectionCommand, TallyConnectionTestResultDto>
{
    private readonly ITallyClientService _tallyClient;

    public TestTallyConnectionCommandHandler(ITallyClientService tallyClient) => _tallyClient = tallyClient;

    public async Task<TallyConnectionTestResultDto> Handle(TestTallyConnectionCommand request, CancellationToken cancellationToken)
    {
        // The URL goes through unchanged, even when null, so how a missing address is handled is
        // left to the client.
        var result = await _tallyClient.TestConnectionAsync(request.TallyServerUrl, cancellationToken);
        // Field by field, the connection flag, company name, version, open companies and error
        // message are mapped across.
        return new TallyConnectionTestResultDto(
            result.IsConnected, result.ActiveCompanyName, result.TallyVersion, result.OpenCompanies, result.ErrorMessage);
    }
}
