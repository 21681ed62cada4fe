/*
 * Runs UpdateEngine and DriveClient together against DriveStandIn, which serves each file in the
 * scratch folder's drive/ subfolder with its file name as the Drive id. Serve publishes bytes
 * under a fresh id and returns their path, size and SHA-256; Zip builds a zip archive from text
 * entries and publishes it as an archive release. The tests cover installing an archive and
 * refusing a wrong checksum, checking and applying a manifest, resuming a cancelled download, and
 * refusing unknown files, unsupported manifests and links on other hosts.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Welberia.Launcher.Tests;

/// <summary>
/// The jobs that go through Google Drive, joined as MainWindow joins them:
/// new UpdateEngine(new DriveClient(http, key)), with the stand-in from stubs/ behind the client.
/// </summary>
public sealed class DriveTests : Scratch, IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test, so they are null only during
    /// construction.
    /// </summary>
    DriveStandIn _standIn = null!;
    HttpClient _http = null!;
    DriveClient _drive = null!;
    UpdateEngine _engine = null!;

    public async Task InitializeAsync()
    {
        // Serve writes into this folder with File.WriteAllBytes, which fails if the folder is
        // missing.
        Directory.CreateDirectory(Dir("drive"));
        _standIn = await DriveStandIn.Start(Dir("drive"));
        // With no client timeout, only DriveClient's own 30-second stall limit bounds each wait,
        // as in the launcher.
        _http = new HttpClient(_standIn.Handler) { Timeout = Timeout.InfiniteTimeSpan };
        // Any non-empty key passes DriveStandIn's check; an empty one gets 403.
        _drive = new DriveClient(_http, "test-key");
        _engine = new UpdateEngine(_drive);
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _standIn.DisposeAsync();
    }

    /// <summary>Puts the bytes on the stand-in under a new id and describes them as a release file.</summary>
    ReleaseFile Serve(string path, byte[] bytes)
    {
        // The "N" format gives 32 hex digits with no dashes, which matches DriveFile's id pattern
        // of at least 20 letters, digits, '_' or '-', so Parse accepts these ids.
        string id = Guid.NewGuid().ToString("N");
        File.WriteAllBytes(Path.Combine(Dir("drive"), id), bytes);
        // The size and upper-case hex hash come from the exact bytes served, so a download of this
        // id matches them.
        return new ReleaseFile(path, bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)), new DriveFile(id));
    }

    ArchiveRelease Zip(string version, params (string Path, string Text)[] files)
    {
        using var stream = new MemoryStream();
        // The inner using disposes the archive before ToArray so the zip is complete; ToArray
        // still works on the closed MemoryStream.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            foreach (var (path, text) in files)
                using (var entry = new StreamWriter(zip.CreateEntry(path).Open()))
                    entry.Write(text);
        // The total size counts characters, which equals bytes only for ASCII text like these
        // entries: "game", "aaa" and "bb" give 9.
        return new ArchiveRelease(version, "Game.exe", files.Sum(file => (long)file.Text.Length), Serve("game.zip", stream.ToArray()));
    }

    /// <summary>
    /// Same hex format as Serve, so results compare directly with recorded hashes.
    /// </summary>
    static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    [Fact]
    public async Task BaseArchiveIsInstalledAndRefusedUnderAnotherChecksum()
    {
        ArchiveRelease release = Zip("1.0", ("Game.exe", "game"), ("data/a.bin", "aaa"), ("data/b.bin", "bb"));

        await _engine.InstallArchive(Dir("game"), release, null, default);

        InstalledRelease installed = UpdateEngine.ReadInstalled(Dir("game"))!;
        Assert.Equal(("1.0", "Game.exe"), (installed.Version, installed.Executable));
        // Sizes 4, 3 and 2 are the UTF-8 lengths of the texts; sorting ordinally keeps the
        // assertion independent of the order the engine records files in.
        Assert.Equal(
            new[] { ("Game.exe", 4L, Sha256("game")), ("data/a.bin", 3L, Sha256("aaa")), ("data/b.bin", 2L, Sha256("bb")) },
            installed.ManagedFiles.Select(file => (file.Path, file.Size, file.Sha256)).OrderBy(file => file.Path, StringComparer.Ordinal));
        Assert.Equal("aaa", File.ReadAllText(Dir("game/data/a.bin")));

        // The archive bytes stay the same, only the expected hash differs, so the download itself
        // succeeds and the check afterwards must refuse it.
        var forged = release with { Archive = release.Archive with { Sha256 = Sha256("other") } };
        var refused = await Assert.ThrowsAsync<IOException>(() => _engine.InstallArchive(Dir("other"), forged, null, default));
        Assert.StartsWith("Контрольная сумма файла не совпадает", refused.Message);
        // After refusal the target holds no game files, only the launcher's .welberia-launcher
        // folder.
        Assert.Empty(Directory.GetFiles(Dir("other")));
        Assert.Equal(new[] { ".welberia-launcher" }, Directory.GetDirectories(Dir("other")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task CheckFindsChangedAndObsoleteFilesAndApplyUpdatesOnce()
    {
        // The edit gives c.bin a hash other than the one recorded at install, and c.bin is also
        // absent from the new manifest.
        await _engine.InstallArchive(Dir("game"), Zip("1.0", ("Game.exe", "game"), ("a.bin", "a1"), ("b.bin", "b"), ("c.bin", "c")), null, default);
        File.WriteAllText(Dir("game/c.bin"), "c edited by the user");
        ReleaseFile changed = Serve("a.bin", "a2"u8.ToArray());
        // Game.exe keeps its installed size and hash and has no Drive file, so the plan should not
        // download it.
        var published = new ReleaseManifest(1, "2.0", "Game.exe", [new("Game.exe", 4, Sha256("game")), changed]);
        string id = Serve("manifest.json", JsonSerializer.SerializeToUtf8Bytes(published, JsonFile.Options)).Drive!.Id;

        // The sharing link has /view?usp=sharing after the id; Parse keeps only the id.
        ReleaseManifest manifest = await _drive.GetManifest(DriveFile.Parse($"https://drive.google.com/file/d/{id}/view?usp=sharing"), default);
        UpdatePlan plan = await _engine.Check(Dir("game"), manifest, null, default);

        Assert.Equal(["a.bin"], plan.Changed.Select(file => file.Path));
        // Only b.bin counts as removed: c.bin, changed by the user, is expected to stay on disk.
        Assert.Equal(["b.bin"], plan.Removed);
        await _engine.Apply(Dir("game"), plan, null, default);
        Assert.Equal("2.0", UpdateEngine.ReadInstalled(Dir("game"))!.Version);
        Assert.Equal("a2", File.ReadAllText(Dir("game/a.bin")));
        Assert.False(File.Exists(Dir("game/b.bin")));
        Assert.Equal("c edited by the user", File.ReadAllText(Dir("game/c.bin")));
        Assert.Empty((await _engine.Check(Dir("game"), manifest, null, default)).Changed);

        // The plan was made against version 1.0, so using it again after the update must fail.
        var again = await Assert.ThrowsAsync<IOException>(() => _engine.Apply(Dir("game"), plan, null, default));
        Assert.StartsWith("Установка уже изменилась", again.Message);
    }

    [Fact]
    public async Task CancelledDownloadResumesFromItsPart()
    {
        // One MiB of random bytes, so the download takes several reads and cancelling after the
        // first progress leaves a partial file.
        byte[] bytes = RandomNumberGenerator.GetBytes(1 << 20);
        var manifest = new ReleaseManifest(1, "1.0", "Game.exe", [Serve("Game.exe", bytes)]);
        UpdatePlan plan = await _engine.Check(Dir("game"), manifest, null, default);
        using var cancel = new CancellationTokenSource();

        // Cancelling from inside Report stops the download at the next read, which surfaces as an
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _engine.Apply(Dir("game"), plan,
            new Reporter(progress => { if (progress.Completed > 0) cancel.Cancel(); }), cancel.Token));

        long part = Assert.Single(new DirectoryInfo(Dir("game/.welberia-launcher/parts")).GetFiles()).Length;
        // The part holds some but not all of the bytes.
        Assert.InRange(part, 1, bytes.Length - 1);
        var reports = new List<long>();
        await _engine.Apply(Dir("game"), plan, new Reporter(progress => reports.Add(progress.Completed)), default);
        // The first report equals the part's length, showing the download continued from a Range
        // request rather than from byte 0.
        Assert.Equal(part, reports[0]);
        // The bytes that follow are counted on from the part, not from a download started over.
        Assert.True(reports[1] > part);
        Assert.Equal(bytes, File.ReadAllBytes(Dir("game/Game.exe")));
    }

    [Fact]
    public async Task UnknownFileUnsupportedManifestAndForeignLinkAreRefused()
    {
        // The random id has no file behind it, so the 404 is turned into HttpRequestException by
        // EnsureSuccess.
        await Assert.ThrowsAsync<HttpRequestException>(() => _drive.GetManifest(new DriveFile(Guid.NewGuid().ToString("N")), default));
        var future = Serve("manifest.json", JsonSerializer.SerializeToUtf8Bytes(new ReleaseManifest(2, "9.0", "Game.exe", []), JsonFile.Options));
        // GetManifest accepts only FormatVersion 1, so version 2 is refused even though the JSON
        // reads.
        await Assert.ThrowsAsync<InvalidDataException>(() => _drive.GetManifest(future.Drive!, default));
        // The id is valid, but the host is not drive.google.com or docs.google.com, so the pattern
        // fails.
        Assert.Throws<InvalidDataException>(() => DriveFile.Parse($"https://example.com/file/d/{future.Drive!.Id}/view"));
    }

    /// <summary>
    /// Calls the action synchronously, unlike Progress&lt;T&gt;, which posts to a captured context;
    /// the cancel in the resume test therefore happens during the report.
    /// </summary>
    sealed class Reporter(Action<InstallProgress> action) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress progress) => action(progress);
    }
}
