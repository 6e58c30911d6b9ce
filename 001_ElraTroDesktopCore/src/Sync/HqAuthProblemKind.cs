namespace ElraTro.Desktop.Core.Sync;

/// <summary>
/// The reason HQ has for refusing this branch, rendered for people by <see cref="HqAuthDiagnosis"/>.
/// </summary>
public enum HqAuthProblemKind
{
    /// <summary>HQ holds no open credential for this key: revoked-and-removed, renewed on HQ's side, or pointed at another HQ.</summary>
    CredentialNotRecognised,
    /// <summary>HQ holds the credential but revoked it - somebody disconnected this PC.</summary>
    DeviceRevoked,
    /// <summary>HQ no longer has the branch this PC was connected to.</summary>
    BranchMissing,
    /// <summary>The branch is switched off at HQ (suspended, not yet activated or closed) - it comes back by itself when HQ re-activates it.</summary>
    BranchInactive,
    /// <summary>HQ accepted this branch's key and then refused an access key it issued itself: HQ's own keys or clocks disagree.</summary>
    TokenRejected,
    /// <summary>HQ refused for another reason - HQ's own message says what.</summary>
    AccessDenied,
    /// <summary>This PC cannot read the branch key it was given - Windows was re-installed, or the key was copied from another computer.</summary>
    SecretUnreadable,
    /// <summary>Nothing answering at the configured address speaks HQ's access protocol - a proxy, firewall or another program squats there.</summary>
    NotErpServer
}

/// <summary>
/// The button on the problem dialog: the one action that can change the outcome.
/// </summary>
public enum HqAuthFix
{
    /// <summary>Enrol again with a new HQ code - the key itself is no good.</summary>
    Reconnect,
    /// <summary>The stored settings are right; ask HQ to change something and test again.</summary>
    TestAgain,
    /// <summary>The address is wrong or something not from HQ answers there; nothing in this app can be retried until that changes.</summary>
    CheckAddress
}
