using System.Diagnostics;

namespace BR.Engine.Helper;

public static class ProcessHelper
{
    /// <summary>
    /// Starts the program, found on PATH when no folder is given, with the arguments as one
    /// command line.
    /// </summary>
    public static Process? Start(string fileName, string arguments)
    {
        return Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false });
    }
}
