using System.Reflection;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>The running app's version, as the screens, the licence and the LAN profile report it.</summary>
public static class AppInfo
{
    /// <summary>Three-part version of the app assembly, e.g. "2.0.9".</summary>
    public static string Version { get; } =
        typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The version as shown to people, e.g. "v2.0.9".</summary>
    public static string DisplayVersion => "v" + Version;
}
