namespace BR.Core.Enums;

/// <summary>
/// Activities import it with using static; none of them reads a member of it yet.
/// </summary>
public static class Global
{
}
