/*
 * Inbox item states, with Pending as 0 and therefore the default.
 */
namespace BranoRel.Domain.Entities.MultiBranch;

public enum SyncInboxStatus { Pending = 0, Saved = 1, Discarded = 2 }
