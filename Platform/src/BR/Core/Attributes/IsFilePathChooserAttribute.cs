/*
 * Marks a value as a file path of the given file type, for opening or for saving.
 */
using System;
using BR.Enums;

namespace BR.Core.Attributes;

public sealed class IsFilePathChooserAttribute : Attribute
{
    public IsFilePathChooserAttribute(FileType fileType, bool isSaveDialog)
    {
    }
}
