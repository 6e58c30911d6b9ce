using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.RecycleBin.Dtos;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.RecycleBin.Commands;

/// <summary>
/// Restores a soft-deleted voucher from the Recycle Bin. <c>AcknowledgeWarnings</c> states that the
/// user has seen the restore's warnings and wants to go ahead regardless.
/// </summary>
public record RestoreVoucherCommand(Guid CompanyId, Guid VoucherId, bool AcknowledgeWarnings)
    : IRequest<RestoreResultDto>, ICompanyScopedRequest;
