/*
 * Carries a requested service job status change together with optional repair, dispatch,
 * resolution, charge and billing details.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Models;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.Service;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.ServiceDesk;

/// <summary>
/// Only the last three parameters have defaults, so book posting stays off unless a caller asks for
/// it.
/// </summary>
public sealed record ChangeServiceJobStatusInput(ServiceJobStatus Status,
    DateOnly? Date, string? Note, ServiceRepairBy? RepairBy, string? SentTo,
    Guid? SentToLedgerId, string? ExternalReference, ServiceResolution? Resolution,
    decimal? FinalCharges, decimal? PaidOnDelivery, string? BillReference,
    bool PostToBooks = false, Guid? MoneyLedgerId = null, decimal? GstPercent = null);
