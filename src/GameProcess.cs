using System.Diagnostics;
using System.IO;

namespace Welberia.Launcher;

/// <summary>
/// Finds the game's executable in its folder and starts it.
/// </summary>
internal static class GameProcess
{
    /// <summary>
    /// The first .exe directly in the folder, in ordinal name order; null when the folder is
    /// missing, as a fresh install path is, or holds none.
    /// </summary>
    public static string? FindLocal(string directory) =>
        Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory, "*.exe").Select(Path.GetFileName).Order(StringComparer.Ordinal).FirstOrDefault()
            : null;

    public static Process Start(string directory, string executable)
    {
        // Resolved through InstallPaths, so the path rules and link checks apply to the game too.
        var paths = new InstallPaths(directory);
        return Process.Start(new ProcessStartInfo(paths.GameFile(executable))
        {
            UseShellExecute = false,
            WorkingDirectory = paths.Root
        })!;
    }
}
