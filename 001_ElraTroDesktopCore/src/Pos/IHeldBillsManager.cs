namespace ElraTro.Desktop.Core.Pos;

/// <summary>
/// Held-bill queue of the POS screen (see <see cref="HeldBillsManager"/>).
/// </summary>
public interface IHeldBillsManager
{
    int Count { get; }

    Guid HoldBill(string? customerName, string? customerPhone,
        IEnumerable<PosHeldCartItem> items, string? note = null);

    PosHeldBill? RecallBill(Guid id);

    IReadOnlyList<PosHeldBill> GetHeldBills();
}
