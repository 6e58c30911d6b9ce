/*
 * Windows the top-customers picker offers: a month or a financial year. Values start at 1, so a
 * default zero matches neither window.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>The picker's selectable windows.</summary>
public enum TopCustomersScope
{
    Month = 1,
    FinancialYear = 2
}
