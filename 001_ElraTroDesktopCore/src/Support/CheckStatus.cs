namespace ElraTro.Desktop.Core.Support;

/// <summary>Severity of one check-up result.</summary>
public enum CheckStatus
{
    Ok,
    Warn,
    Fail,
    /// <summary>Not checked; never raises the overall status.</summary>
    Skip,
}
