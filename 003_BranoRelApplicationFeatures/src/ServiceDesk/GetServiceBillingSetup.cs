/*
 * Declares the request and result shapes for reading a company's service billing setup. The setup
 * holds money ledgers flagged as cash or not, a GST switch, a default GST percent and a list of
 * GST rates.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.ServiceDesk;

public sealed record ServiceMoneyLedgerDto(
    Guid Id,
    string Name,
    bool IsCash);

public sealed record ServiceBillingSetupDto(
    IReadOnlyList<ServiceMoneyLedgerDto> MoneyLedgers,
    bool GstEnabled,
    decimal DefaultGstPercent,
    IReadOnlyList<decimal> GstRates);

public sealed record GetServiceBillingSetupQuery(Guid CompanyId) : IRequest<ServiceBillingSetupDto>, ICompanyScopedRequest;
