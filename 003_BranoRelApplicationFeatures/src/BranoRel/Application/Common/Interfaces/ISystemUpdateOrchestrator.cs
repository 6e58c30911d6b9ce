/*
 * Queues a system update job by its id. The call returns nothing to the caller.
 */
namespace BranoRel.Application.Common.Interfaces;

public interface ISystemUpdateOrchestrator
{
    void QueueRun(Guid jobId);
}
