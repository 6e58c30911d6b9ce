using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Compliance;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Commands;

/// <summary>Result of a GSP e-Way Bill generation - the e-Way Bill number, its date and its validity.</summary>
public record GspEWayBillResultDto(string EwbNumber, string EwbDate, string ValidUpto);

/// <summary>Generates an e-Way Bill via the configured GSP rather than the manual-JSON path.</summary>
public record GenerateEWayBillViaGspCommand(Guid CompanyId, Guid VoucherId, EWayBillTransportDetails Transport) : IRequest<GspEWayBillResultDto>, ICompanyScopedRequest;
