namespace ElraTro.Desktop.Core.Licensing;

/// <summary>Outcome of a licence check.</summary>
public enum LicenceStatus
{
    Valid,
    GracePeriod,
    Expired,
    InvalidSignature,
    MachineMismatch,
    Missing,
}

/// <summary>The status, its message, and the licence that was checked (null when none).</summary>
public record LicenceValidationResult(LicenceStatus Status, string Message, LicenceFile? Licence);
