using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.TallyImport.Commands;

/// <summary>Aggregate result of pushing one or more voucher batches to Tally.</summary>
public record TallyExportBatchExecutionResult(
    TallyPushResult PushResult,
    IReadOnlyList<TallyExportBatchDetailDto> Batches);
