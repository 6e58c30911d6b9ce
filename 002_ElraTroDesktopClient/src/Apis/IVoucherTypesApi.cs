/*
 * Declares list, create, update, set-default and delete calls for voucher types within a company.
 * Every call except list and create also takes the voucher type id.
 */
using BranoRel.Application.Features.Vouchers.Dtos;

namespace ElraTro.Desktop.Client.Apis;

public interface IVoucherTypesApi
{
    Task<IReadOnlyCollection<VoucherTypeDto>> GetAllAsync(Guid companyId, CancellationToken ct = default);
    Task<VoucherTypeDto> CreateAsync(Guid companyId, CreateVoucherTypeRequest request, CancellationToken ct = default);
    Task<VoucherTypeDto> UpdateAsync(Guid companyId, Guid id, UpdateVoucherTypeRequest request, CancellationToken ct = default);
    Task<VoucherTypeDto> SetDefaultAsync(Guid companyId, Guid id, CancellationToken ct = default);
    Task DeleteAsync(Guid companyId, Guid id, CancellationToken ct = default);
}
