/*
 * Carries one tax rate's figures for the sales tax register, with the taxable value and tax split
 * into CGST, SGST and IGST amounts.
 */
using BranoRel.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using MediatR;

namespace BranoRel.Application.Features.Reports.SalesTaxRegister;

public record SalesTaxRateCellDto(decimal Rate, decimal TaxableValue, decimal TaxAmount, decimal CgstAmount, decimal SgstAmount, decimal IgstAmount);
