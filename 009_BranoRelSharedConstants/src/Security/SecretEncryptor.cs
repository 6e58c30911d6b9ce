namespace BranoRel.Shared.Security;

/// <summary>
/// Reads back a company's stored portal secrets (GSP API secret, e-Invoice / e-Way Bill
/// passwords). Company.ConfigureGstEFiling stores them as they are given and nothing in this
/// build encrypts them, so the stored text is the secret itself.
/// </summary>
public static class SecretEncryptor
{
    public static string? Decrypt(string? stored) => stored;
}
