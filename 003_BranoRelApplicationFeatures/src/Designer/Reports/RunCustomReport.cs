namespace BranoRel.Application.Features.Designer.Reports;

using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Reports;
using BranoRel.Shared.Exceptions;

/// <summary>
/// Builds a custom report — by the id of a saved one, or from a definition posted with the request (the authoring
/// page previewing what is being edited, saved or not).
/// </summary>
/// <param name="ReportId">When given, the company's report with this id is loaded; its definition and name are used.</param>
/// <param name="DefinitionJson">Used when <paramref name="ReportId"/> is not given.</param>
/// <param name="FromDate">Defaults to the start of the company's current financial year.</param>
/// <param name="ToDate">Defaults to today.</param>
public record RunCustomReportQuery(
    Guid CompanyId, Guid? ReportId, string? DefinitionJson, DateOnly? FromDate, DateOnly? ToDate)
    : IRequest<ReportResultDto>, ICompanyScopedRequest;

public class RunCustomReportQueryHandler : IRequestHandler<RunCustomReportQuery, ReportResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ISender _sender;

    public RunCustomReportQueryHandler(IApplicationDbContext db, ISender sender)
    {
        _db = db;
        _sender = sender;
    }

    public async Task<ReportResultDto> Handle(RunCustomReportQuery request, CancellationToken ct)
    {
        string json;
        string name;
        if (request.ReportId is { } id)
        {
            // Read without tracking, as the report is only read here and never saved back.
            var report = await _db.CustomReports.AsNoTracking()
                             .FirstOrDefaultAsync(r => r.Id == id && r.CompanyId == request.CompanyId, ct)
                         ?? throw new NotFoundException(nameof(CustomReport), id);
            json = report.DefinitionJson;
            name = report.Name;
        }
        else
        {
            json = request.DefinitionJson
                   ?? throw new ValidationAppException(new Dictionary<string, string[]>
                   {
                       [nameof(request.DefinitionJson)] = ["Send the report or its id."],
                   });
            // A draft has no saved name yet, so a fixed title is used.
            name = "Report";
        }

        var def = CustomReportRules.Checked(json);

        // A missing company or an empty financial-year start both leave this null, and the April 1
        // rule below applies.
        var inFromDate = await _db.Companies.AsNoTracking().Where(c => c.Id == request.CompanyId)
            .Select(c => c.CurrentFinancialYearFrom).FirstOrDefaultAsync(ct);
        var today = BusinessClock.Today;
        var to = request.ToDate ?? today;
        // The financial-year start is used only when it is not after To; otherwise the start is
        // the last April 1 on or before To, e.g. To 2024-03-15 gives 2023-04-01 and To 2024-04-01
        // gives 2024-04-01.
        var from = request.FromDate ?? (inFromDate is { } y && y <= to
            ? y
            : new DateOnly(to.Month >= 4 ? to.Year : to.Year - 1, 4, 1));
        if (from > to)
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                [nameof(request.FromDate)] = ["The From date is after the To date."],
            });

        // Bound the span — a long period is a heavy report.
        if (to.DayNumber - from.DayNumber > 1830)
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                [nameof(request.FromDate)] = ["Choose a period of at most five years."],
            });

        try
        {
            var source = await new ReportSourceData(_db, _sender).LoadAsync(def.Source, request.CompanyId, from, to, ct);
            return ReportEngine.Run(name, def, source, from, to);
        }
        catch (ReportDesignException e)
        {
            // Design errors found while running are returned as validation errors under the
            // "Report" key, the same shape as other input errors.
            throw new ValidationAppException(new Dictionary<string, string[]> { ["Report"] = [e.Message] });
        }
    }

}
