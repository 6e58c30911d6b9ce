/*
 * GST registration categories numbered 1 through 8, with no member for 0.
 */
namespace BranoRel.Domain.Enums;

public enum GstRegistrationType
{
    Regular         = 1,
    Composition     = 2,
    Unregistered    = 3,
    ConsumerEndUser = 4,
    Sez             = 5,
    OverseasExport  = 6,
    DeemedExport    = 7,
    UinHolder       = 8
}
