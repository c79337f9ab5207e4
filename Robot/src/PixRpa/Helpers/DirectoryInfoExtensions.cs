using System.Collections.Generic;
using System.IO;

namespace PixRpa.Helpers;

public static class DirectoryInfoExtensions
{
	/// <summary>
	/// The directory itself, then each parent up to the root.
	/// </summary>
	public static IEnumerable<DirectoryInfo> EnumerateToRoot(this DirectoryInfo directory)
	{
		for (DirectoryInfo? current = directory; current is not null; current = current.Parent)
			yield return current;
	}
}
