namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>Result of <see cref="AppLicenseService.ActivateAsync"/>.</summary>
public sealed record ActivationOutcome(string Error, bool OtpRequired = false, string ChallengeId = null, string MaskedMobile = null);
