/*
 * Carries an invoice print template outward. From copies the entity's fields, its six default
 * flags and its DefaultDocuments() list.
 */
using System;
using System.Collections.Generic;
using BranoRel.Domain.Entities.Printing;

namespace BranoRel.Application.Features.Printing.Dtos;

/// <summary>
/// The trailing parameters have defaults, so a caller passing only the sales, purchase and POS
/// flags gets false and a null list.
/// </summary>
public record InvoicePrintTemplateDto(
    Guid Id, Guid CompanyId, string Name, string ConfigJson,
    bool IsDefaultForSales, bool IsDefaultForPurchase, bool IsDefaultForPos,
    bool IsDefaultForReceipt = false, bool IsDefaultForPayment = false,
    bool IsDefaultForOther = false,
    IReadOnlyList<string>? DefaultForDocuments = null)
{
    public static InvoicePrintTemplateDto From(InvoicePrintTemplate t) => new(t.Id, t.CompanyId, t.Name, t.ConfigJson, t.IsDefaultForSales, t.IsDefaultForPurchase, t.IsDefaultForPos,
        t.IsDefaultForReceipt, t.IsDefaultForPayment, t.IsDefaultForOther, t.DefaultDocuments());
}
