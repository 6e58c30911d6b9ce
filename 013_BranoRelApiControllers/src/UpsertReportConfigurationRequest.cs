namespace BranoRel.Api.Controllers;

/// <summary>Body of ReportConfigurationsController.Upsert; the company and report key come from the route.</summary>
public record UpsertReportConfigurationRequest(
    Guid? AccountGroupId,
    Guid? ItemGroupId,
    int? DaysThreshold = null,
    decimal? GrowthPercent = null,
    decimal? MinAmount = null);
