namespace BranoRel.Application.Features.PaymentApprovals.Dtos;

/// <summary>
/// Contexto do cockpit de Contas a Pagar:
/// - fundos disponíveis e o respetivo total;
/// - credores com saldo e o total dos seus saldos.
/// </summary>
public record PaymentProposalWorkspaceDto(
    DateOnly AsOfDate,
    IReadOnlyList<FundProvisionDto> AvailableFunds,
    decimal TotalAvailableFunds,
    IReadOnlyList<PayableSupplierDto> Creditors,
    decimal TotalCreditorsBalance);
