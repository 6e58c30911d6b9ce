namespace BranoRel.Shared.Exceptions;

/// <summary>The GST portal / GSP refused the call; <see cref="NicErrorCodes"/> holds the NIC / GSTN codes, comma-separated.</summary>
public sealed class GspApiException : AppException
{
    public GspApiException(string message, string? nicErrorCodes = null) : base(message) => NicErrorCodes = nicErrorCodes;

    public string? NicErrorCodes { get; }
}
