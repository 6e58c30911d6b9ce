using System;
using System.Linq;

namespace ElraTro.Licensing
{
    public enum LicenseState
    {
        NotActivated,
        Valid,
        Grace,
        ReadOnly,
        Offline,
        Expired,
        Revoked,
        Invalid,
    }

    /// <summary>The outcome of a licence check: the state, the words for it and the licence read.</summary>
    public sealed class LicenseCheck
    {
        public LicenseState State { get; set; }

        public string Message { get; set; } = string.Empty;

        /// <summary>The verified licence, or null when there is none.</summary>
        public LicenseInfo License { get; set; }

        /// <summary>Whole days until the licence ends; null for a perpetual licence or none.</summary>
        public int? DaysLeft { get; set; }

        /// <summary>Only a valid licence, or one in its grace period, lets ElraTro be used.</summary>
        public bool IsUsable => State is LicenseState.Valid or LicenseState.Grace;
    }

    /// <summary>Decides whether a verified licence may be used on this computer at this time.</summary>
    public static class LicenseValidator
    {
        /// <summary>
        /// Checks, in this order: a licence at all, this computer, the end date, the online
        /// check-in deadline. <paramref name="lastSeenUtc"/> is the latest date ElraTro has seen on
        /// this PC; when it is later than <paramref name="nowUtc"/> it is taken as the time, so
        /// winding the clock back does not bring an ended licence back.
        /// </summary>
        public static LicenseCheck Evaluate(LicenseInfo license, MachineIdentity machine, DateTime nowUtc, DateTime? lastSeenUtc = null)
        {
            if (license == null)
                return new LicenseCheck { State = LicenseState.Invalid, Message = "The license could not be verified: it is damaged or not an ElraTro license." };

            // At least 2 of the licence's hardware hashes must match this PC (1 when it holds only
            // one); an empty list never matches.
            var required = Math.Min(2, Math.Max(1, license.MachineHashes.Count));
            var common = license.MachineHashes.Intersect(machine?.Hashes ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase).Count();
            if (common < required)
                return new LicenseCheck { State = LicenseState.Invalid, License = license, Message = "This license belongs to another computer. Activate ElraTro on this PC." };

            var now = lastSeenUtc is { } seen && seen > nowUtc ? seen : nowUtc;
            int? daysLeft = license.ValidUntilUtc is { } until ? (int)Math.Ceiling((until - now).TotalDays) : null;
            var what = license.IsTrial ? "The free trial" : "The license";

            if (license.ValidUntilUtc is { } end && now >= end)
                return new LicenseCheck { State = LicenseState.Expired, License = license, DaysLeft = daysLeft, Message = $"{what} ended on {end.ToLocalTime():dd-MMM-yyyy}." };

            if (now >= license.RefreshBeforeUtc)
                return new LicenseCheck { State = LicenseState.Offline, License = license, DaysLeft = daysLeft, Message = $"ElraTro has not confirmed its license online since {license.IssuedAtUtc.ToLocalTime():dd-MMM-yyyy}. Connect this PC to the internet and check the license." };

            return new LicenseCheck
            {
                State = LicenseState.Valid,
                License = license,
                DaysLeft = daysLeft,
                Message = license.IsTrial ? $"Free trial: {daysLeft ?? 0} day(s) left."
                    : daysLeft is null ? $"Licensed to {license.Customer}."
                    : $"Licensed to {license.Customer} until {license.ValidUntilUtc.Value.ToLocalTime():dd-MMM-yyyy}.",
            };
        }
    }
}
