namespace ElraTro.Desktop.Core.Session;

/// <summary>
/// The date the clerk works against (see <see cref="WorkingDateService"/>).
/// </summary>
public interface IWorkingDateService
{
    DateOnly Date { get; }
    bool IsToday { get; }
    void Set(DateOnly date);
    void ResetToToday();
}
