/*
 * Declares two cancellable probes, readiness and liveness, each completing with a bool.
 */
namespace ElraTro.Desktop.Client.Apis;

public interface ISystemHealthApi
{
    Task<bool> IsReadyAsync(CancellationToken cancellationToken = default);
    Task<bool> IsLiveAsync(CancellationToken cancellationToken = default);
}
