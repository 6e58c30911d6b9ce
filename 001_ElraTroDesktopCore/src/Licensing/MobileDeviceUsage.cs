namespace ElraTro.Desktop.Core.Licensing;

/// <summary>
/// How many mobile sessions are active against the licence cap.
/// </summary>
public static class MobileDeviceUsage
{
    /// <summary>"26 of 50 in use", "26 in use (not limited)" when there is no limit, or the limit text when it is zero.</summary>
    public static string Line(int? limit, int inUse, string limitText) =>
        limit is null
            ? $"{inUse} in use (not limited)"
            : limit == 0
                ? inUse > 0 ? $"{inUse} in use - {limitText}" : limitText
                : $"{inUse} of {limit} in use";

    /// <summary> "  ·  5 mobile devices", or nothing when unlimited. </summary>
    public static string LimitSuffix(int? maxMobileDevices) =>
        maxMobileDevices is > 0 ? $"  ·  {maxMobileDevices} mobile device{(maxMobileDevices == 1 ? "" : "s")}" : "";
}
