using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Common.Exceptions;

/// <summary>
/// The licence does not allow the request (ECP-1400); <see cref="LicenseCode"/> gives the licence
/// state (L-ACT, L-OVERDUE ...).
/// </summary>
public sealed class LicenseRequiredException : AppException
{
    public LicenseRequiredException(string message, string licenseCode) : base(message) => LicenseCode = licenseCode;

    public string LicenseCode { get; }
}
