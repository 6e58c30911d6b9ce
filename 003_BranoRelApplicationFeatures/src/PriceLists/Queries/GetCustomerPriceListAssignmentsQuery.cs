/*
 * Carries a company id as a MediatR request whose answer is that company's list of customer
 * price-list assignments.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PriceLists.Dtos;
using MediatR;
using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.PriceLists.Queries;

public record GetCustomerPriceListAssignmentsQuery(Guid CompanyId) : IRequest<List<CustomerPriceListAssignmentDto>>, ICompanyScopedRequest;
