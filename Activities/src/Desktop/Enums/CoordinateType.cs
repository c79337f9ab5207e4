namespace Activities.Desktop.Enums;

/// <summary>
/// Client coordinates count from the top left corner of the element.
/// </summary>
public enum CoordinateType
{
    ClientCoordinates,
}
