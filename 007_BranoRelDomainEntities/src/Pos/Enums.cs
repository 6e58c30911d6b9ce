/*
 * Day-close and shift states; DayCloseStatus has Closed as its only member.
 */
namespace BranoRel.Domain.Entities.Pos;

public enum DayCloseStatus { Closed = 1 }

public enum ShiftStatus { Open = 1, Closed = 2 }
