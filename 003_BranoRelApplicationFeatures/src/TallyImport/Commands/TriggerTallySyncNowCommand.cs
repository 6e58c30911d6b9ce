/*
 * A MediatR request to run a Tally sync for one company, answered with a
 * TallySyncExecutionResultDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using MediatR;
using System;

namespace BranoRel.Application.Features.TallyImport.Commands;

/// <summary>
/// Only CompanyId is required; omitted values fall back to Manual, Full and null dates.
/// </summary>
public record TriggerTallySyncNowCommand(
    Guid CompanyId,
    string TriggerType = "Manual",
    string SyncType = "Full",
    DateTime? FromDate = null,
    DateTime? ToDate = null) : IRequest<TallySyncExecutionResultDto>, ICompanyScopedRequest;
