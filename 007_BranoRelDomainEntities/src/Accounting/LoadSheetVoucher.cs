/*
 * Records one voucher's place on a load sheet; LoadSheet.SetBills builds these rows with sequence
 * 1, 2, 3 in list order and stores the values unchecked.
 */
using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>One bill carried on a <see cref="LoadSheet"/>, in loading order.</summary>
public class LoadSheetVoucher : BaseEntity
{
    public Guid LoadSheetId { get; private set; }
    public Guid VoucherId { get; private set; }
    public int Sequence { get; private set; }

    private LoadSheetVoucher() { }

    public LoadSheetVoucher(Guid loadSheetId, Guid voucherId, int sequence)
    {
        LoadSheetId = loadSheetId;
        VoucherId = voucherId;
        Sequence = sequence;
    }
}
