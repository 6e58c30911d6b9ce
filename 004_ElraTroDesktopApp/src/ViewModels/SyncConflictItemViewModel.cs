/*
 * Holds one sync conflict for display: the entity's id and name, its local and remote payloads as
 * JSON text, when it was detected, and the conflict type.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ElraTro.Desktop.App.ViewModels;

public class SyncConflictItemViewModel : ObservableObject
{
    public Guid Id { get; set; }
    public Guid EntityId { get; set; }
    public string EntityName { get; set; } = string.Empty;
    public string LocalPayloadJson { get; set; } = string.Empty;
    public string RemotePayloadJson { get; set; } = string.Empty;
    public string DetectedAtText { get; set; } = string.Empty;
    public string ConflictType { get; set; } = string.Empty;
}
