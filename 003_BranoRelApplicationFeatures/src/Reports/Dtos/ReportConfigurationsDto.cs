/*
 * Holds report settings: each line pairs a report key and scope with optional account or item
 * group links and with day, growth and minimum-amount thresholds beside their defaults, and the
 * wrapper holds the list of lines.
 */
using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.Reports.Dtos;

public record ReportConfigurationLineDto
(
    string ReportKey,
    string DisplayName,
    string ScopeType,
    string DefaultDescription,
    Guid? AccountGroupId,
    Guid? ItemGroupId,
    string? AccountGroupName,
    string? ItemGroupName,
    int? DaysThreshold,
    int? DefaultDaysValue,
    decimal? GrowthPercent = null,
    decimal? DefaultGrowthPercent = null,
    decimal? MinAmount = null,
    decimal? DefaultMinAmount = null
);

public record ReportConfigurationsDto(
    IReadOnlyList<ReportConfigurationLineDto> Reports
);
