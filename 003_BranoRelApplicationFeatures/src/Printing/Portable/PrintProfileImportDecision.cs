/*
 * Holds one import choice for an indexed profile, with an optional name.
 */
namespace BranoRel.Application.Features.Printing.Portable
{
    public record PrintProfileImportDecision(int Index, string Action, string? Name = null);
}
