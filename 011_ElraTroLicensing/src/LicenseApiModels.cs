using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElraTro.Licensing
{
    /// <summary>Body of the activate and trial calls; a trial carries an empty key.</summary>
    [DataContract]
    public sealed class ActivationRequest
    {
        [DataMember(Name = "licenseKey")] public string LicenseKey { get; set; } = string.Empty;
        [DataMember(Name = "contactName", EmitDefaultValue = false)] public string ContactName { get; set; }
        [DataMember(Name = "contactPhone", EmitDefaultValue = false)] public string ContactPhone { get; set; }
        [DataMember(Name = "contactEmail", EmitDefaultValue = false)] public string ContactEmail { get; set; }
        [DataMember(Name = "machine")] public MachineIdentity Machine { get; set; } = new MachineIdentity();
        [DataMember(Name = "hardware", EmitDefaultValue = false)] public Dictionary<string, string> Hardware { get; set; }
        [DataMember(Name = "appVersion", EmitDefaultValue = false)] public string AppVersion { get; set; }
        /// <summary>Set on the second step of a two-factor activation, with the OTP.</summary>
        [DataMember(Name = "challengeId", EmitDefaultValue = false)] public string ChallengeId { get; set; }
        [DataMember(Name = "otp", EmitDefaultValue = false)] public string Otp { get; set; }
    }

    /// <summary>Body of the refresh and deactivate calls: the licence held and this machine.</summary>
    [DataContract]
    public sealed class RefreshRequest
    {
        [DataMember(Name = "license")] public SignedLicense License { get; set; }
        [DataMember(Name = "machine")] public MachineIdentity Machine { get; set; } = new MachineIdentity();
        [DataMember(Name = "appVersion", EmitDefaultValue = false)] public string AppVersion { get; set; }
    }

    /// <summary>
    /// Answer to activate, trial, refresh and deactivate: a new signed licence, or an error. The
    /// flags and OTP details are written only when set.
    /// </summary>
    [DataContract]
    public sealed class LicenseResponse
    {
        [DataMember(Name = "license", EmitDefaultValue = false)] public SignedLicense License { get; set; }
        [DataMember(Name = "error", EmitDefaultValue = false)] public string Error { get; set; }
        /// <summary>The licence is gone for good; the PC retires its files.</summary>
        [DataMember(Name = "revoked", EmitDefaultValue = false)] public bool Revoked { get; set; }
        [DataMember(Name = "otpRequired", EmitDefaultValue = false)] public bool OtpRequired { get; set; }
        [DataMember(Name = "challengeId", EmitDefaultValue = false)] public string ChallengeId { get; set; }
        [DataMember(Name = "maskedMobile", EmitDefaultValue = false)] public string MaskedMobile { get; set; }
    }

    /// <summary>A heartbeat from a program (Sync Center, for one) telling the server how it is doing.</summary>
    [DataContract]
    public sealed class CheckInRequest
    {
        [DataMember(Name = "product")] public string Product { get; set; } = string.Empty;
        [DataMember(Name = "appVersion", EmitDefaultValue = false)] public string AppVersion { get; set; }
        [DataMember(Name = "license")] public SignedLicense License { get; set; }
        [DataMember(Name = "machine")] public MachineIdentity Machine { get; set; } = new MachineIdentity();
        [DataMember(Name = "state", EmitDefaultValue = false)] public string State { get; set; }
        [DataMember(Name = "companyId", EmitDefaultValue = false)] public Guid? CompanyId { get; set; }
        [DataMember(Name = "branchId", EmitDefaultValue = false)] public Guid? BranchId { get; set; }
        [DataMember(Name = "branchCode", EmitDefaultValue = false)] public string BranchCode { get; set; }
    }

    /// <summary>
    /// The server's word on a check-in: Status "ok" or the reason it refuses, with a message.
    /// NetworkError is filled in locally when no answer came.
    /// </summary>
    [DataContract]
    public sealed class CheckInResponse
    {
        [DataMember(Name = "status", EmitDefaultValue = false)] public string Status { get; set; }
        [DataMember(Name = "message", EmitDefaultValue = false)] public string Message { get; set; }
        [DataMember(Name = "networkError", EmitDefaultValue = false)] public string NetworkError { get; set; }
    }
}
