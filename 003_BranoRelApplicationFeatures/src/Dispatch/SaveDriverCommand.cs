/*
 * Adds a driver when DriverId is null, or edits the company's existing driver when it is set, and
 * returns the saved driver as a DriverDto. The validator requires a company and a name of up to
 * 100 characters, and it limits the phone and licence lengths. The handler refuses a second driver
 * with the same name and phone in the company, then creates or updates the row and saves it.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Dispatch;

// Add (DriverId null) or edit (DriverId set) a driver.
public record SaveDriverCommand(Guid CompanyId, Guid? DriverId, SaveDriverRequest Driver)
    : IRequest<DriverDto>, ICompanyScopedRequest;

public class SaveDriverCommandValidator : AbstractValidator<SaveDriverCommand>
{
    public SaveDriverCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Driver).NotNull();

        When(x => x.Driver != null, () =>
        {
            RuleFor(x => x.Driver.Name).NotEmpty().WithMessage("Enter the driver's name.").MaximumLength(100);
            RuleFor(x => x.Driver.PhoneNumber).MaximumLength(20);
            // A blank phone passes; otherwise only digit characters count, so "555-1234" with
            // seven digits passes and "55-12" fails.
            RuleFor(x => x.Driver.PhoneNumber).Must(p => string.IsNullOrWhiteSpace(p)
                    || p!.Count(char.IsDigit) >= 7)
                .WithMessage("Enter a valid phone number.");
            RuleFor(x => x.Driver.LicenseNumber).MaximumLength(30);
        });
    }
}

public class SaveDriverCommandHandler : IRequestHandler<SaveDriverCommand, DriverDto>
{
    private readonly IApplicationDbContext _db;

    public SaveDriverCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<DriverDto> Handle(SaveDriverCommand request, CancellationToken ct)
    {
        var r = request.Driver;
        var name = r.Name.Trim();
        var phone = string.IsNullOrWhiteSpace(r.PhoneNumber) ? null : r.PhoneNumber.Trim();

        // A clash needs both a case-insensitive name match and an equal trimmed phone. Excluding
        // the driver's own id lets an edit keep its details unchanged. When DriverId is null,
        // every company driver is checked.
        var clash = await _db.Drivers.AnyAsync(d => d.CompanyId == request.CompanyId
            && d.Id != request.DriverId
            && d.Name.ToLower() == name.ToLower()
            && d.PhoneNumber == phone, ct);
        if (clash)
            throw new ConflictException($"Driver {name} is already in the list.");

        Driver row;
        if (request.DriverId is { } id)
        {
            // Filtering on the company means an id belonging to another company reports not found
            // instead of being edited.
            row = await _db.Drivers.FirstOrDefaultAsync(d => d.Id == id && d.CompanyId == request.CompanyId, ct)
                  ?? throw new NotFoundException(nameof(Driver), id);
            // The request values go in untrimmed; the trimmed name and phone above serve only the
            // clash check.
            row.Update(r.Name, r.PhoneNumber, r.LicenseNumber, r.IsActive);
        }
        else
        {
            row = new Driver(request.CompanyId, r.Name, r.PhoneNumber, r.LicenseNumber, r.IsActive);
            _db.Drivers.Add(row);
        }

        await _db.SaveChangesAsync(ct);
        // The result is read from the row after saving, not echoed from the request.
        return new DriverDto(row.Id, row.Name, row.PhoneNumber, row.LicenseNumber, row.IsActive);
    }
}
