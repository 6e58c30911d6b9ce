namespace ElraTro.Desktop.Core.Session;

/// <summary>
/// The date the clerk works against instead of today. Never persisted: every launch opens
/// on today.
/// </summary>
public sealed class WorkingDateService : IWorkingDateService
{
    private readonly Func<DateOnly> _today;
    private DateOnly? _override;

    public WorkingDateService() : this(() => DateOnly.FromDateTime(DateTime.Today)) { }

    public WorkingDateService(Func<DateOnly> today) => _today = today;

    /// <summary>Today until a choice is made.</summary>
    public DateOnly Date => _override ?? _today();

    /// <summary>
    /// The live date is read again on each call, so an unchanged override can become "today" after
    /// midnight.
    /// </summary>
    public bool IsToday => Date == _today();

    public event Action? Changed;

    /// <summary>Choosing today again clears the choice back to the live date.</summary>
    public void Set(DateOnly date)
    {
        // An override equal to today is stored as null, so the date keeps following the clock past
        // midnight. Changed is raised even when the value is the same.
        _override = date == _today() ? null : date;
        Changed?.Invoke();
    }

    public void ResetToToday() => Set(_today());
}
