/*
 * The platforms that PlatformCompatibilityAttribute lists, with values 0 to 3 in declared order.
 */
namespace BR.Enums;

public enum PlatformCompatibilityTypes
{
    Desktop,
    Attended,
    Windows,
    Linux,
}
