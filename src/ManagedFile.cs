namespace Welberia.Launcher;

/// <summary>
/// A file the launcher manages: its relative path, its size in bytes and its SHA-256 hash.
/// </summary>
internal sealed record ManagedFile(string Path, long Size, string Sha256);
