/*
 * States of a system update run, numbered 1 to 8 in declaration order.
 */
namespace BranoRel.Domain.Entities.SystemAdmin;

public enum SystemUpdateStatus
{
    Pending = 1, BackingUp = 2, Building = 3, Staging = 4,
    AwaitingRestart = 5, Restarting = 6, Completed = 7, Failed = 8
}
