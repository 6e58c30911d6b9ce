/*
 * Holds one day's cash book report as an immutable positional record: the opening balance, sales
 * split into cash and credit, receipts, bank deposits, expenses and payments, and the closing
 * balance with its denomination breakdown. Most totals are paired with a list of the rows behind
 * them, and the record itself computes nothing, so whatever builds it sets every figure.
 */
using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.Reports.Dtos
{
    /// <summary>
    /// Record equality compares each member, but the List members compare by reference, not by
    /// content. NonCashModes is the only optional parameter, so callers may omit it and readers
    /// must handle null.
    /// </summary>
    public record CashDaybookDto(
        DateOnly Date,

        decimal OpeningCash,

        // ================= SALES =================
        decimal TotalSalesValue,
        decimal CashSales,
        decimal CreditSales,

        List<CashDaybookPartySalesDto> SalesParties,


        // ================= CASH RECEIPTS =================
        decimal TotalCashReceipts,
        List<CashDaybookPartyReceiptDto> ReceiptParties,

        decimal OtherCashInflows,
        List<CashDaybookLedgerItemDto> OtherInflowItems,
        decimal TotalReceipts,

        // ================= BANK DEPOSITS =================
        decimal CashDepositedToBank,
        List<CashDaybookBankDepositDto> BankDeposits,

        // ================= CREDIT SALES =================
        decimal TotalCreditSales,
        List<CashDaybookPartySalesDto> CreditSalesParties,

        // ================= EXPENSES =================
        decimal DirectExpenses,
        List<CashDaybookExpenseHeadDto> DirectExpenseItems,

        decimal IndirectExpenses,
        List<CashDaybookExpenseHeadDto> IndirectExpenseItems,

        decimal OtherCashPayments,
        List<CashDaybookExpenseHeadDto> OtherPaymentItems,

        decimal TotalPayments,

        // ================= CLOSING =================
        decimal ClosingCash,

        // ================= DENOMINATION =================
        CashDenominationDto Denomination,

        // ================= NON CASH COLLECTION =================
        List<CashDaybookPaymentModeDto>? NonCashModes = null
    );
}
