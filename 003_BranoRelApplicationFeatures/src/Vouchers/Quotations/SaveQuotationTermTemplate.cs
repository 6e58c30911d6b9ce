/*
 * Creates or updates a quotation terms template for one company. All of the company's templates
 * are loaded first, so one in-memory list serves the duplicate-name check, the lookup of the row
 * being edited and the resetting of the default flag. A new template is added to the context and
 * to that list before the default step. The changes are saved together, and the DTO is built from
 * the saved row.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Quotations;

/// <summary>
/// Create or update a quotation terms template (by <see cref="TemplateId"/>, or a new one). The
/// template name is unique per company. Marking it default clears the default off the company's
/// others - there is at most one default template.
/// </summary>
public record SaveQuotationTermTemplateCommand(
    Guid CompanyId,
    Guid? TemplateId,
    SaveQuotationTermTemplateRequest Template) : IRequest<QuotationTermTemplateDto>, ICompanyScopedRequest;

public class SaveQuotationTermTemplateCommandValidator : AbstractValidator<SaveQuotationTermTemplateCommand>
{
    public SaveQuotationTermTemplateCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Template).NotNull();
        When(x => x.Template is not null, () =>
        {
            RuleFor(x => x.Template.Title).NotEmpty().WithMessage("Give the terms a name.").MaximumLength(100);
            RuleFor(x => x.Template.Body).NotEmpty().WithMessage("Enter the terms text.").MaximumLength(4000);
        });
    }
}

public class SaveQuotationTermTemplateCommandHandler : IRequestHandler<SaveQuotationTermTemplateCommand, QuotationTermTemplateDto>
{
    private readonly IApplicationDbContext _db;
    public SaveQuotationTermTemplateCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<QuotationTermTemplateDto> Handle(SaveQuotationTermTemplateCommand request, CancellationToken ct)
    {
        var t = request.Template;
        // This list is tracked, unlike in the query handler, because the default loop below
        // changes other rows that must be saved as well.
        var all = await _db.QuotationTermTemplates.Where(x => x.CompanyId == request.CompanyId).ToListAsync(ct);

        var title = t.Title.Trim();
        // The trimmed title is compared case-insensitively against every other template of the
        // company. For example, " Standard " clashes with an existing "standard". When TemplateId
        // is null, no id equals it, so every existing row is checked.
        if (all.Any(x => x.Id != request.TemplateId && string.Equals(x.Title, title, StringComparison.OrdinalIgnoreCase)))
            throw new ConflictException($"Terms named \"{title}\" already exist - choose another name or edit that one.");

        QuotationTermTemplate row;
        if (request.TemplateId is { } id)
        {
            row = all.FirstOrDefault(x => x.Id == id) ?? throw new NotFoundException(nameof(QuotationTermTemplate), id);
            row.Update(t.Title, t.Body);
        }
        else
        {
            row = new QuotationTermTemplate(request.CompanyId, t.Title, t.Body);
            _db.QuotationTermTemplates.Add(row);
            // The new row joins the list here so that the default loop treats it like any other
            // template.
            all.Add(row);
        }

        if (t.IsDefault)
        {
            // Exactly one row ends up default: only the saved row matches by reference, and every
            // other row in the list is cleared.
            foreach (var x in all) x.SetDefault(ReferenceEquals(x, row));
        }
        else
        {
            // Unticking the default clears only this row, so the company may end up with no
            // default template.
            row.SetDefault(false);
        }

        await _db.SaveChangesAsync(ct);
        return new QuotationTermTemplateDto(row.Id, row.Title, row.Body, row.IsDefault);
    }
}
