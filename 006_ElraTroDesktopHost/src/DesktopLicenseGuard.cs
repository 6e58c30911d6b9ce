using System.IO;
using ElraTro.Licensing;
using BranoRel.Application.Common.Interfaces;

namespace ElraTro.Desktop.Host;

/// <summary>
/// The licence gate on the desktop. The licence file is read and verified again at most once a
/// minute; a missing, unreadable or unverifiable licence counts as a trial.
/// </summary>
public sealed class DesktopLicenseGuard : ILicenseGuard
{
    private readonly Lazy<MachineIdentity> _machine = new(MachineFingerprint.Collect, LazyThreadSafetyMode.ExecutionAndPublication);

    private readonly object _gate = new();
    private bool _isTrial = true;
    private LicenseEdition? _edition;
    private int? _mobileLimit;
    private DateTime _checkedUtc = DateTime.MinValue;
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(60);

    /// <summary>
    /// These members return fixed values; the actual licence state is exposed through IsTrial,
    /// Edition and MobileDeviceLimit.
    /// </summary>
    public LicenseLevel Level => default;

    public string Code => string.Empty;

    public string Message => string.Empty;

    public int MaxBranches => 0;

    /// <summary>
    /// The trial state - READ RATHER THAN ASSUMED, so the banner appears and disappears with the
    /// licence being activated rather than with an application restart.
    ///
    /// <para>The cache means two reads in succession do not hit the disk twice - which matters because
    /// this is asked on every single page.</para>
    /// </summary>
    public bool IsTrial
    {
        get
        {
            // One lock covers both the refresh and the read, so the three cached fields always
            // come from the same read of the licence.
            lock (_gate)
            {
                Refresh();
                return _isTrial;
            }
        }
    }

    /// <summary>
    /// Which model the installed licence is on. [null] while there is no usable licence.
    /// </summary>
    public LicenseEdition? Edition
    {
        get { lock (_gate) { Refresh(); return _edition; } }
    }

    /// <summary>The device ceiling [Edition] carries for a model that has one - [null] otherwise.</summary>
    public int? MobileDeviceLimit
    {
        get { lock (_gate) { Refresh(); return _mobileLimit; } }
    }

    /// <summary>
    /// Reads the licence in the background, so the first request can be answered from the cache.
    /// </summary>
    public void Warm()
    {
        _ = Task.Run(() =>
        {
            // The read only fills the cache. Any exception is swallowed so that the background
            // task never fails unobserved.
            try { _ = IsTrial; } catch { }
        });
    }

    private void Refresh()
    {
        // The cache is used only while the last check lies between 0 and 60 seconds in the past.
        // If the clock moves backwards, the elapsed time turns negative and the licence is read
        // again.
        if (DateTime.UtcNow - _checkedUtc < CacheFor && DateTime.UtcNow >= _checkedUtc)
            return;

        var read = ReadVerified();
        // A licence that is missing or fails verification counts as a trial, with no edition and
        // no device limit.
        _isTrial = read is null || read.Value.Trial;
        _edition = read?.Edition;
        _mobileLimit = read?.MobileLimit;
        // The time is recorded after the read, so a failed read is also cached for a minute.
        _checkedUtc = DateTime.UtcNow;
    }

    /// <summary>The model and its mobile ceiling, or [null] when there is no verified licence.</summary>
    private (bool Trial, LicenseEdition Edition, int? MobileLimit)? ReadVerified()
    {
        try
        {
            // Either licence file counts: the one at the program's path first, then the user's.
            var existing = new[] { LicenseEndpoints.LicenseFilePath, LicenseMonitor.UserLicenseFilePath }.FirstOrDefault(File.Exists);
            if (existing is null) return null;

            var signed = LicenseCodec.Deserialize(File.ReadAllText(existing));
            var info = signed is null ? null : LicenseCodec.Verify(signed, LicensePublicKey.Parameters);
            if (info is null) return null;

            var check = LicenseValidator.Evaluate(info, _machine.Value, DateTime.UtcNow);
            var edition = EditionOf(info);
            // A licence that is verified but not usable on this machine or at this date still
            // counts as a trial, yet its edition is kept.
            return (!check.IsUsable || info.IsTrial, edition, LicenseEdition.MobileDeviceLimit(edition, info.MaxMobileDevices));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The software's model, built from the code, name and ceilings carried by the signed licence.
    /// </summary>
    public static LicenseEdition EditionOf(LicenseInfo info) =>
        LicenseEdition.From(info.EditionCode, info.Edition, info.MaxMachines, info.MaxWebUsers, info.MaxMobileDevices);
}
