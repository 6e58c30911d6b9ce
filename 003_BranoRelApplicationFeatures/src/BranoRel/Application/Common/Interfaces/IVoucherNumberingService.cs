namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Gets the next auto voucher number for a voucher type. Numbers are system-generated and strictly
/// gapless (Tally-style) — never entered by hand — and reset yearly per the numbering policy.
/// </summary>
public interface IVoucherNumberingService
{
    /// <summary>
    /// Reserves and returns the next number for the given voucher type, resetting the counter when
    /// the reset period rolls over. Thread-safe: concurrent calls never return the same number.
    /// </summary>
    Task<string> GetNextVoucherNumberAsync(Guid voucherTypeId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Releases a reserved voucher number whose creation failed (an offline sync, a fiscal-year hold
    /// or an invalid date — all of which roll the voucher back **after** its number was taken) so a
    /// new voucher can use it. This keeps the sequence strictly gapless (ORGDEBT.md §5).
    /// Implementations clean the reservation up themselves when their state is transient and every
    /// reservation is otherwise committed immediately, so the default is a no-op.
    /// </summary>
    Task ReleaseVoucherNumberAsync(Guid voucherTypeId, string voucherNumber, CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}
