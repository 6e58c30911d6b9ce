namespace ElraTro.Desktop.Core.Masters;

/// <summary>Which kind of server the master sheet saves to.</summary>
public enum ImportServerKind
{
    /// <summary>The server inside this desktop (loopback).</summary>
    Local,
    /// <summary>A server on another machine.</summary>
    Remote
}

/// <summary>How many new masters the master sheet saves in one go, by server: the local server takes
/// any number; a server across the network gets a warning first and then a limit.</summary>
public static class MasterImportLimits
{
    public const int RemoteWarnAt = 2000;
    public const int RemoteLimit = 10000;

    public static ImportServerKind KindOf(string? host) =>
        string.IsNullOrEmpty(host) || host is "localhost" or "127.0.0.1" or "::1" or "[::1]"
            ? ImportServerKind.Local
            : ImportServerKind.Remote;

    /// <summary>The note shown above the sheet, or null when there is no limit.</summary>
    public static string? Notice(string key, string title, ImportServerKind server) =>
        server == ImportServerKind.Local
            ? null
            : $"{title}: up to {RemoteLimit:N0} new rows can be saved at a time to a server on another machine.";

    /// <summary>Null within bounds; Over = true above the limit, Over = false for a warning short of it.</summary>
    public static (bool Over, string Message)? Check(string key, string title, ImportServerKind server, int newRows)
    {
        if (server == ImportServerKind.Local) return null;
        if (newRows > RemoteLimit)
            return (true, $"{newRows:N0} new {title.ToLowerInvariant()} are more than the {RemoteLimit:N0} a server on another machine takes at a time. Save them in parts.");
        if (newRows > RemoteWarnAt)
            return (false, $"{newRows:N0} new {title.ToLowerInvariant()}: saving this many to a server on another machine takes a while.");
        return null;
    }
}
