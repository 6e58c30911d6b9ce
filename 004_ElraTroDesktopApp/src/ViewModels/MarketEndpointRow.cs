using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Models;
using ElraTro.Desktop.Host;
using System.Net.Http.Json;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// One row in the Market integration endpoint map (outbound / inbound API reference).
/// </summary>
public sealed record MarketEndpointRow(
    int Step,
    string Module,
    string Direction,
    string Method,
    string Url,
    string Auth,
    string Description);
