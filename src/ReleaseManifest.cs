namespace Welberia.Launcher;

/// <summary>
/// Describes one release file by path, size and checksum; Drive is optional.
/// </summary>
internal sealed record ReleaseFile(string Path, long Size, string Sha256, DriveFile? Drive = null);

internal sealed record ReleaseManifest(
    int FormatVersion,
    string GameVersion,
    string Executable,
    ReleaseFile[] Files);

/// <summary>
/// The base release shipped with the launcher: one zip archive, its version, its executable and
/// the size of its unpacked files.
/// </summary>
internal sealed record ArchiveRelease(string Version, string Executable, long UnpackedSize, ReleaseFile Archive);
