/*
 * File types, where All is the only member and has the value 0.
 */
namespace BR.Enums;

public enum FileType
{
    All,
}
