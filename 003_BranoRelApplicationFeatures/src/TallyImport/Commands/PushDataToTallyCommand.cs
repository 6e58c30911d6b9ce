namespace BranoRel.Application.Features.TallyImport.Commands;

using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using MediatR;
using System;

/// <summary>
/// Command to push data to TallyPrime.
/// </summary>
public record PushDataToTallyCommand(
    Guid CompanyId,
    PushToTallyRequestDto Request) : IRequest<TallyExportExecutionResultDto>, ICompanyScopedRequest;
