/*
 * Enumerates the states a database check can report, from server unreachable through missing and
 * empty to ready.
 */
namespace ElraTro.Desktop.Setup;

public enum DatabaseState
{
    ServerUnreachable,
    Missing,
    Empty,
    Ready
}
