/*
 * Defines a MediatR request that carries one company's voucher and item fix inputs and expects a
 * GstFixResultDto in reply.
 */
using System;
using System.Collections.Generic;
using MediatR;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Application.Features.Compliance.Gstr1Fix;

public record ResolveGstr1IssuesCommand(
    Guid CompanyId,
    IReadOnlyList<GstVoucherFixInput> Vouchers,
    IReadOnlyList<GstItemFixInput> Items) : IRequest<GstFixResultDto>, ICompanyScopedRequest;
