/*
 * Resolves and checks the filesystem locations of a game install: a root folder, a private state
 * folder under it that holds parts, rollback copies, metadata, a journal and a lock, and game
 * files named by manifest-relative paths. Each path is built one segment at a time, and a
 * reparse-point check runs at every step, so a symbolic link or junction anywhere in the chain
 * raises an error instead of being followed. JSON helpers read state files and replace them
 * atomically. Launcher config comes from assembly metadata and an embedded resource. Preferences
 * store an install folder that is first checked through InstallPaths.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Welberia.Launcher;

sealed record InstallJournalEntry(string Path, string StageName, bool HadPrevious, bool Remove);

sealed record InstallJournal(string TransactionId, InstallJournalEntry[] Entries);

sealed class InstallPaths
{
    /// <summary>
    /// Applied only to the text before a segment's first dot, so "nul.txt" and "COM1.log" are
    /// rejected as well as "NUL".
    /// </summary>
    static readonly Regex Devices = new("^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³]|CONIN\\$|CONOUT\\$)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly char[] Invalid = Path.GetInvalidFileNameChars();

    public string Root { get; }
    /// <summary>
    /// These properties are recomputed on each access, so the reparse checks run again every time.
    /// </summary>
    public string State => SafePath(".welberia-launcher", Root);
    public string Parts => SafePath("parts", State);
    public string Rollback => SafePath("rollback", State);
    public string Metadata => SafePath("installed.json", State);
    public string Journal => SafePath("transaction.json", State);
    public string Lock => SafePath("install.lock", State);

    public InstallPaths(string directory)
    {
        // "C:\" keeps its separator after trimming and equals its own path root, so a bare drive
        // is rejected below.
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        if (Path.GetPathRoot(Root)?.Equals(Root, StringComparison.OrdinalIgnoreCase) == true)
            throw new InvalidDataException("Выберите отдельную папку игры внутри диска.");
        // Walks from Root up through each ancestor. Folders that do not exist yet pass, but an
        // existing link at any level throws.
        for (string? path = Root; path != null; path = Path.GetDirectoryName(path))
            RejectReparsePoint(path);
    }

    public static string Normalize(string relative)
    {
        // Only '/' separates segments, so a backslash cannot hide an extra level inside one
        // segment.
        if (string.IsNullOrWhiteSpace(relative) || relative.Length > 1024 || relative.Contains('\\'))
            throw new InvalidDataException("Некорректный путь в списке файлов.");
        string[] parts = relative.Split('/');
        if (parts[0].Equals("appdata", StringComparison.OrdinalIgnoreCase) || parts[0].Equals(".welberia-launcher", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Манифест содержит путь к локальным настройкам.");
        foreach (string part in parts)
            if (part.Length is > 255 or 0 || part.EndsWith('.') || part.EndsWith(' ') || part.IndexOfAny(Invalid) != -1 || Devices.IsMatch(part.Split('.')[0]))
                throw new InvalidDataException("Манифест содержит недопустимое имя файла.");
        // The split pieces are unchanged, so this returns the validated input as it was.
        return string.Join('/', parts);
    }

    public string GameFile(string relative) => SafePath(Normalize(relative), Root);
    public string Part(string name) => SafePath(ValidatePrivateName(name), Parts);
    public string Backup(string name) => SafePath(ValidatePrivateName(name), Rollback);

    static string ValidatePrivateName(string name)
    {
        // Exactly 64 hex digits, so the name can carry no separator or dot into SafePath.
        if (name.Length != 64 || !name.All(char.IsAsciiHexDigit)) throw new InvalidDataException("Некорректный идентификатор временного файла.");
        return name;
    }

    /// <summary>
    /// Does not validate segments itself. Callers pass either Normalize output, checked hex names
    /// or fixed names.
    /// </summary>
    static string SafePath(string relative, string directory)
    {
        string path = directory;
        RejectReparsePoint(path);
        foreach (string part in relative.Split('/'))
        {
            path = Path.Combine(path, part);
            RejectReparsePoint(path);
        }
        return path;
    }

    static void RejectReparsePoint(string path)
    {
        // Missing paths are allowed so that locations not yet created pass. Other I/O errors
        // propagate.
        try { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Папка игры содержит символическую ссылку или точку подключения."); }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }
}

sealed record InstallProgress(string Phase, string Path, long Completed, long Total, int Index, int Count);

static class JsonFile
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static T? Read<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Options) : null;

    public static void Write<T>(string path, T value)
    {
        // The temporary file sits beside the target, so the move below is a rename within one
        // folder.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, value, Options);
                // Flushes to disk before the replace, so a crash leaves either the old file or the
                // complete new one.
                stream.Flush(true);
            }
            // After a successful move the temporary name no longer exists, so the finally block
            // only removes leftovers after a failure.
            File.Move(temp, path, true);
        }
        finally { File.Delete(temp); }
    }
}

sealed record LauncherConfig(string DefaultInstallPath, string PreferencesPath, string Manifest, string DriveApiKey, ArchiveRelease? BaseRelease)
{
    /// <summary>
    /// An empty value means the DriveManifest metadata was absent, and release checks are disabled.
    /// </summary>
    public bool CanCheckRelease => Manifest.Length != 0;

    public static LauncherConfig Load()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToArray();
        using Stream? baseStream = assembly.GetManifestResourceStream("WELBERIA.BaseRelease");
        // BaseRelease stays null when no resource with that name is embedded.
        ArchiveRelease? baseRelease = baseStream == null ? null : JsonSerializer.Deserialize<ArchiveRelease>(baseStream, JsonFile.Options);
        string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaidIntoDarkness");
        return new(Path.Combine(appData, "Game"), Path.Combine(appData, "Launcher", "preferences.json"), metadata.FirstOrDefault(entry => entry.Key == "DriveManifest")?.Value ?? "", metadata.FirstOrDefault(entry => entry.Key == "DriveApiKey")?.Value ?? "", baseRelease);
    }
}

sealed record LauncherPreferences(string InstallPath)
{
    public static string Load(string preferencesPath, string defaultPath)
    {
        LauncherPreferences? preferences = JsonFile.Read<LauncherPreferences>(preferencesPath);
        // A saved path is validated again on load and throws if it is now invalid. The default
        // path is returned unvalidated.
        return preferences == null ? defaultPath : NormalizePath(preferences.InstallPath);
    }

    public static string Save(string preferencesPath, string installPath)
    {
        string normalized = NormalizePath(installPath);
        // The folder must exist because JsonFile.Write creates its temporary file there.
        Directory.CreateDirectory(Path.GetDirectoryName(preferencesPath)!);
        JsonFile.Write(preferencesPath, new LauncherPreferences(normalized));
        return normalized;
    }

    public static string NormalizePath(string value)
    {
        // Relative and drive-relative input is rejected before GetFullPath could resolve it
        // against the current directory.
        if (string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value))
            throw new InvalidDataException("Укажите полный путь к папке игры.");
        string path = new InstallPaths(value).Root;
        // Any path that is not an existing file is accepted, including a folder not yet created.
        if (File.Exists(path))
            throw new InvalidDataException("Выберите папку, в которой лежит EXE игры.");
        return path;
    }
}
