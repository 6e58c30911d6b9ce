/*
 * Four license levels; with no explicit values, Full defaults to zero.
 */
namespace BranoRel.Application.Common.Interfaces;

public enum LicenseLevel
{
    Full,
    Grace,
    SoftRestricted,
    Locked
}
