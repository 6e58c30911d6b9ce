using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElraTro.Licensing
{
    /// <summary>
    /// A signed blob as it travels and as it is stored in the licence file: the exact UTF-8 JSON
    /// bytes in base64 and the RSA signature over those bytes. Format 1 is a licence, 101 a
    /// recovery grant.
    /// </summary>
    [DataContract]
    public sealed class SignedLicense
    {
        [DataMember(Name = "format")] public int Format { get; set; }
        [DataMember(Name = "payload")] public string Payload { get; set; } = string.Empty;
        [DataMember(Name = "signature")] public string Signature { get; set; } = string.Empty;
    }

    /// <summary>What a verified licence says: to whom, which edition and limits, until when, and
    /// for which computer.</summary>
    [DataContract]
    public sealed class LicenseInfo
    {
        /// <summary>
        /// Missing members end up as empty strings and an empty hash list, so the validator refuses
        /// such a licence for another computer instead of hitting a null.
        /// </summary>
        [OnDeserializing]
        private void SetDefaults(StreamingContext c)
        {
            LicenseId = ActivationId = LicenseKey = Customer = Edition = string.Empty;
            MachineHashes = new List<string>();
        }

        [DataMember(Name = "licenseId")] public string LicenseId { get; set; } = string.Empty;
        [DataMember(Name = "activationId")] public string ActivationId { get; set; } = string.Empty;
        [DataMember(Name = "licenseKey")] public string LicenseKey { get; set; } = string.Empty;
        [DataMember(Name = "customer")] public string Customer { get; set; } = string.Empty;
        [DataMember(Name = "edition")] public string Edition { get; set; } = string.Empty;
        [DataMember(Name = "editionCode", EmitDefaultValue = false)] public string EditionCode { get; set; }
        [DataMember(Name = "isTrial")] public bool IsTrial { get; set; }
        /// <summary>When the server issued (or last renewed) this token.</summary>
        [DataMember(Name = "issuedAtUtc")] public DateTime IssuedAtUtc { get; set; }
        /// <summary>Null for a perpetual licence.</summary>
        [DataMember(Name = "validUntilUtc", EmitDefaultValue = false)] public DateTime? ValidUntilUtc { get; set; }
        [DataMember(Name = "supportUntilUtc", EmitDefaultValue = false)] public DateTime? SupportUntilUtc { get; set; }
        /// <summary>The licence works offline until this time; after it the PC must check in online.</summary>
        [DataMember(Name = "refreshBeforeUtc")] public DateTime RefreshBeforeUtc { get; set; }
        /// <summary>Zero or less means unlimited.</summary>
        [DataMember(Name = "maxMachines")] public int MaxMachines { get; set; }
        [DataMember(Name = "maxBranches")] public int MaxBranches { get; set; }
        [DataMember(Name = "maxUsers")] public int MaxUsers { get; set; }
        [DataMember(Name = "maxCompanies")] public int MaxCompanies { get; set; }
        [DataMember(Name = "maxWebUsers", EmitDefaultValue = false)] public int? MaxWebUsers { get; set; }
        [DataMember(Name = "maxMobileDevices", EmitDefaultValue = false)] public int? MaxMobileDevices { get; set; }
        /// <summary>The hardware hashes of the computer this licence was activated on.</summary>
        [DataMember(Name = "machineHashes")] public List<string> MachineHashes { get; set; } = new List<string>();
    }

    /// <summary>This computer's fingerprint: one hash per hardware or system identifier.</summary>
    [DataContract]
    public sealed class MachineIdentity
    {
        [OnDeserializing]
        private void SetDefaults(StreamingContext c) => Hashes = new List<string>();

        [DataMember(Name = "hashes")] public List<string> Hashes { get; set; } = new List<string>();
    }
}
