/*
 * Data-contract models for the JSON exchanged with the licence server's data-secure backup calls.
 * A DataSecureRequest carries the signed licence and the machine identity on every call, plus
 * whichever optional fields a given action needs. DataSecureResponse is one shared reply shape
 * holding the outcome, quota, retention counts, key salt and check, the backup list and
 * upload-session details. DataSecureBackupInfo describes one stored backup. Members marked
 * EmitDefaultValue = false are left out of the JSON while they hold their type's default, so a
 * request only sends what the caller filled in.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElraTro.Licensing
{
    /// <summary>Request body for the data-secure backup calls. One signed licence identifies the machine on
    /// every call.</summary>
    [DataContract]
    public sealed class DataSecureRequest
    {
        /// <summary>
        /// Data contract serializers build the object without running its constructor or property
        /// initializers. This callback restores the non-null Machine and the empty strings before
        /// the members are read; without it, a body lacking those keys would leave them null.
        /// License gets no default and stays null when it is absent.
        /// </summary>
        [OnDeserializing]
        private void SetDefaults(StreamingContext c)
        {
            Machine = new MachineIdentity();
            Action = AppVersion = string.Empty;
        }

        /// <summary>
        /// EmitDefaultValue = false drops only the type's default: a null string, false, zero or a
        /// null nullable. An empty string is not a default, so Action and AppVersion are still
        /// written as "" when left at their initial value, while Replace = false and SizeBytes = 0
        /// never reach the server.
        /// </summary>
        [DataMember(Name = "action", EmitDefaultValue = false)] public string Action { get; set; } = string.Empty;
        /// <summary>Signed licence that authorises this machine.</summary>
        [DataMember(Name = "license", EmitDefaultValue = false)] public SignedLicense License { get; set; }
        [DataMember(Name = "machine", EmitDefaultValue = false)] public MachineIdentity Machine { get; set; } = new MachineIdentity();
        [DataMember(Name = "appVersion", EmitDefaultValue = false)] public string AppVersion { get; set; } = string.Empty;
        [DataMember(Name = "keySalt", EmitDefaultValue = false)] public string KeySalt { get; set; }
        [DataMember(Name = "keyCheck", EmitDefaultValue = false)] public string KeyCheck { get; set; }
        [DataMember(Name = "replace", EmitDefaultValue = false)] public bool Replace { get; set; }
        [DataMember(Name = "companyName", EmitDefaultValue = false)] public string CompanyName { get; set; }
        [DataMember(Name = "companyKey", EmitDefaultValue = false)] public string CompanyKey { get; set; }
        [DataMember(Name = "takenAtUtc", EmitDefaultValue = false)] public DateTime? TakenAtUtc { get; set; }
        [DataMember(Name = "sizeBytes", EmitDefaultValue = false)] public long SizeBytes { get; set; }
        [DataMember(Name = "sha256", EmitDefaultValue = false)] public string Sha256 { get; set; }
        [DataMember(Name = "lastTransactionAtUtc", EmitDefaultValue = false)] public DateTime? LastTransactionAtUtc { get; set; }
        [DataMember(Name = "voucherCount", EmitDefaultValue = false)] public int? VoucherCount { get; set; }
        [DataMember(Name = "uploadId", EmitDefaultValue = false)] public string UploadId { get; set; }
        [DataMember(Name = "backupId", EmitDefaultValue = false)] public string BackupId { get; set; }
    }

    /// <summary>
    /// One backup as the server lists it. Id, TakenAtUtc and SizeBytes have no EmitDefaultValue
    /// setting, so they are always written, even when empty or zero.
    /// </summary>
    [DataContract]
    public sealed class DataSecureBackupInfo
    {
        [DataMember(Name = "id")] public string Id { get; set; } = string.Empty;
        [DataMember(Name = "companyName", EmitDefaultValue = false)] public string CompanyName { get; set; }
        [DataMember(Name = "companyKey", EmitDefaultValue = false)] public string CompanyKey { get; set; }
        [DataMember(Name = "takenAtUtc")] public DateTime TakenAtUtc { get; set; }
        [DataMember(Name = "sizeBytes")] public long SizeBytes { get; set; }
        [DataMember(Name = "sha256", EmitDefaultValue = false)] public string Sha256 { get; set; }
        [DataMember(Name = "machineName", EmitDefaultValue = false)] public string MachineName { get; set; }
        [DataMember(Name = "appVersion", EmitDefaultValue = false)] public string AppVersion { get; set; }
        [DataMember(Name = "lastTransactionAtUtc", EmitDefaultValue = false)] public DateTime? LastTransactionAtUtc { get; set; }
        [DataMember(Name = "voucherCount", EmitDefaultValue = false)] public int? VoucherCount { get; set; }
    }

    [DataContract]
    public sealed class DataSecureResponse
    {
        /// <summary>
        /// Ok, the quota and usage figures, the keep counts, PartSize and ReceivedBytes are always
        /// written. When a reply omits them they read as false or 0, so a zero cannot be told apart
        /// from a missing value.
        /// </summary>
        [DataMember(Name = "ok")] public bool Ok { get; set; }
        [DataMember(Name = "error", EmitDefaultValue = false)] public string Error { get; set; }
        [DataMember(Name = "quotaBytes")] public long QuotaBytes { get; set; }
        [DataMember(Name = "usedBytes")] public long UsedBytes { get; set; }
        [DataMember(Name = "uploadsOff", EmitDefaultValue = false)] public bool UploadsOff { get; set; }
        [DataMember(Name = "keep")] public int Keep { get; set; }
        [DataMember(Name = "keepRecent")] public int KeepRecent { get; set; }
        [DataMember(Name = "keepHours")] public int KeepHours { get; set; }
        [DataMember(Name = "keySalt", EmitDefaultValue = false)] public string KeySalt { get; set; }
        [DataMember(Name = "keyCheck", EmitDefaultValue = false)] public string KeyCheck { get; set; }
        [DataMember(Name = "backups", EmitDefaultValue = false)] public List<DataSecureBackupInfo> Backups { get; set; }
        [DataMember(Name = "uploadId", EmitDefaultValue = false)] public string UploadId { get; set; }
        [DataMember(Name = "partSize")] public int PartSize { get; set; }
        [DataMember(Name = "receivedBytes")] public long ReceivedBytes { get; set; }
        [DataMember(Name = "backup", EmitDefaultValue = false)] public DataSecureBackupInfo Backup { get; set; }
        [DataMember(Name = "token", EmitDefaultValue = false)] public string Token { get; set; }
    }
}
