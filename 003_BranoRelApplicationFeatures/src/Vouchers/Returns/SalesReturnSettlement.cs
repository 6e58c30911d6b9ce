/*
 * Ways a sales return credit note can settle, numbered from 1, so an unset zero names no choice.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Mappings;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Returns;

/// <summary>
/// How a credit note settles.
/// </summary>
public enum SalesReturnSettlement
{
    CreditNote = 1,
    /// <summary>
    /// Refund and PartyAccount take 2 and 3 by counting on from CreditNote's 1.
    /// </summary>
    Refund,
    PartyAccount,
}
