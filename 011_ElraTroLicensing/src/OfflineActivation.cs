using System;

namespace ElraTro.Licensing
{
    /// <summary>Offline activation: the PC's request is handed to ElraTro support as a code, and the
    /// licence file that comes back is loaded from disk.</summary>
    public static class OfflineActivation
    {
        /// <summary>The activation request as base64 of its JSON, to copy and send to support.</summary>
        public static string CreateMachineCode(ActivationRequest request) =>
            Convert.ToBase64String(LicenseJson.SerializeToUtf8(request));
    }
}
