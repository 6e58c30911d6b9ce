using System;
using System.Collections.Generic;

namespace ElraTro.Desktop.Core.Lan;

/// <summary>
/// The LAN clients connected to this server (see <see cref="LanClientRegistry"/>).
/// </summary>
public interface ILanClientRegistry
{
    event Action<LanConnectedClient>? ClientConnected;
    event Action<string>? ClientDisconnected;

    void RegisterClient(LanConnectedClient client);
    void RemoveClient(string clientId);
    IReadOnlyList<LanConnectedClient> GetActiveClients(TimeSpan? timeout = null);
}
