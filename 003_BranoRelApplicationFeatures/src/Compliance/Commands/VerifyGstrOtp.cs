/*
 * Sends a company's GSTR one-time password to the GSP client for verification and returns the
 * timestamp the client gives back. The handler loads the company by id and throws
 * NotFoundException if it is missing. It then passes the whole company entity and the OTP to
 * VerifyGstrOtpAsync.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Compliance.Commands;

public record VerifyGstrOtpCommand(Guid CompanyId, string Otp) : IRequest<DateTimeOffset>, ICompanyScopedRequest;

public class VerifyGstrOtpCommandValidator : AbstractValidator<VerifyGstrOtpCommand>
{
    public VerifyGstrOtpCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        // Only emptiness is checked; the OTP's length and format are not validated here.
        RuleFor(x => x.Otp).NotEmpty();
    }
}

public class VerifyGstrOtpCommandHandler : IRequestHandler<VerifyGstrOtpCommand, DateTimeOffset>
{
    private readonly IApplicationDbContext _db;
    private readonly IGspClient _gspClient;

    public VerifyGstrOtpCommandHandler(IApplicationDbContext db, IGspClient gspClient)
    {
        _db = db;
        _gspClient = gspClient;
    }

    public async Task<DateTimeOffset> Handle(VerifyGstrOtpCommand request, CancellationToken ct)
    {
        var company = await _db.Companies
                          .FirstOrDefaultAsync(c => c.Id == request.CompanyId, ct)
                      ?? throw new NotFoundException(nameof(Company), request.CompanyId);

        // The handler saves nothing itself; its result is the client's DateTimeOffset.
        return await _gspClient.VerifyGstrOtpAsync(company, request.Otp, ct);
    }
}
