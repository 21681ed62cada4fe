namespace Welberia.Launcher;

/// <summary>
/// A file the launcher manages: its relative path, its size in bytes and its SHA-256 hash.
/// </summary>
internal sealed record ManagedFile(string Path, long Size, string Sha256);

/// <summary>
/// installed.json: the installed version and executable, the id of the transaction that wrote
/// them, and every file the launcher manages.
/// </summary>
internal sealed record InstalledRelease(string Version, string Executable, string TransactionId, ManagedFile[] ManagedFiles);
