namespace BranoRel.Shared.Exceptions;

/// <summary>A branch credential HQ does not recognise (not signed in); <see cref="Code"/> says why.</summary>
public sealed class CredentialRejectedException : AppException
{
    public CredentialRejectedException(string message, string code) : base(message) => Code = code;

    public string Code { get; }
}
