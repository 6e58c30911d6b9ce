using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Common.Mappings;

/// <inheritdoc />
public class LedgerMapper : ILedgerMapper
{
    [System.CodeDom.Compiler.GeneratedCode("Riok.Mapperly", "4.3.1.0")]
    public BranoRel.Application.Features.Ledgers.Dtos.LedgerDto ToDto(BranoRel.Domain.Entities.Accounting.Ledger ledger, string accountGroupName)
    {
        return new BranoRel.Application.Features.Ledgers.Dtos.LedgerDto(((BranoRel.Domain.Common.BaseEntity)ledger).Id, ledger.CompanyId, ledger.Name, ledger.AccountGroupId, accountGroupName, ledger.OpeningBalance, ledger.OpeningBalanceType, ledger.IsBillWiseTrackingEnabled, ledger.IsCostCentresApplicable, ledger.IsInterestApplicable, ledger.CreditLimit, ledger.CreditPeriodDays, ledger.Gstin, ledger.GstRegistrationType, ledger.State, ledger.IsActive, ledger.Address, ledger.PinCode, ledger.Pan, ledger.Email, ledger.PhoneNumber, ledger.BankName, ledger.BankAccountNumber, ledger.BankIfsc, ledger.BankBranch, ledger.IsTdsDeductable, ledger.TdsSection, ledger.TdsRatePercent, ledger.IsTcsCollectable, ledger.TcsSection, ledger.TcsRatePercent, ledger.ContactPerson, ledger.Country, ledger.Website, ledger.Industry, ledger.CrmStatus, ledger.CustomerSubgroup, ledger.AssignedExecutive, ledger.Alias, ledger.AssignedExecutiveId, ledger.GstRatePercent, ledger.RouteId);
    }
}
