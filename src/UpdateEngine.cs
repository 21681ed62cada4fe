/*
 * Installs and updates a game folder either file by file from a manifest or from one release
 * archive. Each entry point that takes the folder lock runs Recover first, so an interrupted
 * install is finished or rolled back before metadata is read. Check hashes installed files to
 * build an UpdatePlan. Apply downloads the changed files into staging, and InstallArchive extracts
 * a validated zip into staging. Both hand a list of journal entries to Commit. Commit writes the
 * journal, swaps files with backups and then writes metadata, whose transaction id decides in
 * Recover whether the swap is kept or undone.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Welberia.Launcher;

internal sealed partial class UpdateEngine(
    DriveClient drive
) {
    internal static InstalledRelease? ReadInstalled(string directory) {
        // Returns null for a blank or missing folder; the lock is taken only when a journal shows
        // an unfinished commit.
        if(String.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return null;
        InstallPaths paths = new InstallPaths(directory);
        if(File.Exists(paths.Journal)) {
            using(Lock(paths)) Recover(paths);
        }
        return JsonFile.Read< InstalledRelease >(paths.Metadata);
    }

    /**
	 * Проверяет установленные файлы по размеру и SHA256.
	 */
    public async Task< UpdatePlan > Check(
        string directory, ReleaseManifest manifest, IProgress< InstallProgress >? progress, CancellationToken token
    ) {
        InstallPaths paths = new InstallPaths(directory);
        Directory.CreateDirectory(paths.State);
        using(Lock(paths)) {
            Recover(paths);
            List< ReleaseFile > changed = new List< ReleaseFile >();
            List< string > removed = new List< string >();
            InstalledRelease? installed = JsonFile.Read< InstalledRelease >(paths.Metadata);
            // Case-insensitive set of manifest paths, used to find previously managed files that
            // the new release drops.
            HashSet< string > desired = new HashSet< string >(
                manifest.Files.Select(file => file.Path),
                StringComparer.OrdinalIgnoreCase
            );
            long total = manifest.Files.Sum(file => file.Size);
            long checkedBytes = 0;
            int index = 0;
            foreach(ReleaseFile file in manifest.Files) {
                token.ThrowIfCancellationRequested();
                index++;
                // Reported before hashing, so checkedBytes counts only the files already finished.
                progress?.Report(new InstallProgress("Проверка файлов", file.Path, checkedBytes, total, index, manifest.Files.Length));
                string path = paths.GameFile(file.Path);
                if(Directory.Exists(path)) throw new IOException("На месте файла находится папка: " + file.Path);
                // A missing, wrong-sized or wrong-hash file goes into the download list.
                if(!await Matches(path, file.Size, file.Sha256, token)) changed.Add(file);
                checkedBytes += file.Size;
            }
            foreach(ManagedFile old in installed?.ManagedFiles ?? [ ]) {
                // A dropped file is scheduled for removal only if it still matches its recorded
                // size and hash, so a file changed since installation stays in place.
                if(!desired.Contains(old.Path)
                && await Matches(paths.GameFile(old.Path), old.Size, old.Sha256, token)) {
                    removed.Add(old.Path);
                }
            }
            // The current transaction id travels with the plan so Apply can detect that the folder
            // changed in between.
            return new UpdatePlan(manifest, changed.ToArray(), removed.ToArray(), installed?.TransactionId);
        }
    }

    /*
     * Скачивает только изменённые файлы, применяет журнал и рабочую запись.
     */
    public async Task Apply(
        string directory, UpdatePlan plan, IProgress< InstallProgress >? progress, CancellationToken token
    ) {
        InstallPaths paths = new InstallPaths(directory);
        Directory.CreateDirectory(paths.Parts);
        Directory.CreateDirectory(paths.Rollback);
        using(Lock(paths)) {
            Recover(paths);
            InstalledRelease? installed = JsonFile.Read< InstalledRelease >(paths.Metadata);
            // Rejects a stale plan; on a fresh install both ids are null and match.
            if(installed?.TransactionId != plan.PreviousTransaction) {
                throw new IOException("Установка уже изменилась. Проверьте обновления ещё раз.");
            }
            long localBytes = 0;
            foreach(ReleaseFile file in plan.Changed) {
                FileInfo part = new FileInfo(paths.Part(StageName(file.Path, file.Sha256)));
                // Counts only bytes still to fetch, e.g. a 100-byte file with a 40-byte partial
                // needs 60; Math.Min keeps an oversized partial from making the term negative.
                localBytes += file.Size - (part.Exists ? Math.Min(file.Size, part.Length) : 0);
            }
            RequireFreeSpace(paths, localBytes);
            long total = plan.DownloadBytes;
            long downloaded = 0;
            int index = 0;
            foreach(ReleaseFile file in plan.Changed) {
                token.ThrowIfCancellationRequested();
                // Copied into a local so each progress lambda keeps its own file position.
                int position = ++index;
                string part = paths.Part(StageName(file.Path, file.Sha256));
                await Download(file, part,
                    (count) => progress?.Report(new InstallProgress(
                        "Загрузка", file.Path, downloaded + count, total, position, plan.Changed.Length
                    )),
                    token
                );
                downloaded += file.Size;
            }
            token.ThrowIfCancellationRequested();
            progress?.Report(new InstallProgress("Применение обновления", "", total, total, index, plan.Changed.Length));
            List< InstallJournalEntry > entries = new List< InstallJournalEntry >();
            foreach(ReleaseFile file in plan.Changed) {
                string path = paths.GameFile(file.Path);
                if(Directory.Exists(path)) throw new IOException("На месте файла находится папка: " + file.Path);
                entries.Add(new InstallJournalEntry(
                    file.Path, StageName(file.Path, file.Sha256), File.Exists(path), false
                ));
            }
            foreach(ManagedFile old in installed?.ManagedFiles ?? [ ]) {
                // Removal is re-checked under the lock; an entry with Remove set moves the old
                // file to the backup area and places nothing.
                if(plan.Removed.Contains(old.Path, StringComparer.OrdinalIgnoreCase)
                && await Matches(paths.GameFile(old.Path), old.Size, old.Sha256, token)) {
                    entries.Add(new InstallJournalEntry(old.Path, StageName(old.Path, old.Sha256), true, true));
                }
            }
            // Metadata lists every manifest file, not only the changed ones, so later checks know
            // the full managed set.
            ManagedFile[] managed = plan.Manifest.Files
                .Select(file => new ManagedFile(file.Path, file.Size, file.Sha256))
                .ToArray();
            Commit(paths, plan.Manifest.GameVersion, plan.Manifest.Executable, managed, entries, token);
        }
    }

    /*
     * Скачивает и распаковывает архив SHA256-проверенного релиза.
     */
    public async Task InstallArchive(
        string directory, ArchiveRelease release, IProgress< InstallProgress >? progress, CancellationToken token
    ) {
        InstallPaths paths = new InstallPaths(directory);
        Directory.CreateDirectory(paths.Parts);
        Directory.CreateDirectory(paths.Rollback);
        using(Lock(paths)) {
            Recover(paths);
            InstalledRelease? installed = JsonFile.Read< InstalledRelease >(paths.Metadata);
            // Only an empty folder or one holding the same version may receive the archive.
            if(installed != null && installed.Version != release.Version) {
                throw new IOException("В этой папке уже есть другая версия игры. Выберите отдельную папку для установки.");
            }
            ReleaseFile archive = release.Archive;
            // The archive gets its own stage name, keyed by release version and archive hash.
            string download = paths.Part(StageName(":zip:" + release.Version, archive.Sha256));
            FileInfo downloadFile = new FileInfo(download);
            // With no partial archive the estimate is archive plus unpacked size, e.g. 500 + 1000
            // = 1500; with a 200-byte partial only the remaining 300 archive bytes count.
            RequireFreeSpace(
                paths,
                archive.Size
                - (downloadFile.Exists ? Math.Min(downloadFile.Length, archive.Size) : 0)
                + (downloadFile.Exists ? 0 : release.UnpackedSize)
            );
            await Download(archive, download,
                (count) => progress?.Report(new InstallProgress("Загрузка архива", archive.Path, count, archive.Size, 1, 1)),
                token
            );
            using(ZipArchive zip = ZipFile.OpenRead(download)) {
                Dictionary< string, ZipArchiveEntry > files = new Dictionary< string, ZipArchiveEntry >(StringComparer.OrdinalIgnoreCase);
                HashSet< string > directories = new HashSet< string >(StringComparer.OrdinalIgnoreCase);
                long total = 0;
                long localBytes = 0;
                foreach(ZipArchiveEntry entry in zip.Entries) {
                    token.ThrowIfCancellationRequested();
                    string raw = entry.FullName.Replace('\\', '/');
                    // A Windows reparse point, or 0xA000 in the high Unix mode bits (a symlink),
                    // could place files outside the game folder.
                    if((entry.ExternalAttributes & (int)FileAttributes.ReparsePoint) != 0 || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000) {
                        throw new InvalidDataException("Архив содержит ссылку на другой файл.");
                    }
                    if(raw.EndsWith('/')) {
                        // Directory entries end in '/' and are kept only to detect files that
                        // collide with a directory path.
                        directories.Add(InstallPaths.Normalize(raw[..^1]));
                    } else {
                        string relative = InstallPaths.Normalize(raw);
                        if(!files.TryAdd(relative, entry)) throw new InvalidDataException("В архиве повторяется путь: " + relative);
                        // Adds every parent folder, e.g. 'a/b/c.txt' adds 'a/b' then 'a'; the loop
                        // stops when no earlier slash remains.
                        int slash = relative.LastIndexOf('/');
                        while(slash > 0) {
                            directories.Add(relative[..slash]);
                            slash = relative.LastIndexOf('/', slash - 1);
                        }
                        total += entry.Length;
                        // Checked while scanning, so an oversized or crowded archive is rejected
                        // before anything is extracted.
                        if(total > release.UnpackedSize || files.Count > 30_000) {
                            throw new InvalidDataException("Архив превышает ожидаемый размер или число файлов.");
                        }
                        var part = new FileInfo(paths.Part(StageName(relative, archive.Sha256)));
                        localBytes += entry.Length - (part.Exists ? Math.Min(part.Length, entry.Length) : 0);
                    }
                }
                string executable = InstallPaths.Normalize(release.Executable);
                // Declared sizes must sum exactly to the release size, no file may share a path
                // with a directory, and the executable must be an .exe file entry.
                if(total != release.UnpackedSize || files.Keys.Any(directories.Contains)
                || !(executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && files.ContainsKey(executable))) {
                    throw new InvalidDataException("Структура архива не совпадает с описанием релиза.");
                }
                // Second space check, now counting existing staged parts for each entry.
                RequireFreeSpace(paths, localBytes);
                List< ManagedFile > managed = new List< ManagedFile >(files.Count);
                List<InstallJournalEntry> entries = new List<InstallJournalEntry>(files.Count);
                byte[] buffer = new byte[1 << 17];
                long extracted = 0;
                foreach(KeyValuePair<string, ZipArchiveEntry> item in files) {
                    string relative = item.Key;
                    ZipArchiveEntry entry = item.Value;
                    string path = paths.GameFile(relative);
                    if(Directory.Exists(path)) throw new IOException("На месте файла находится папка: " + relative);
                    // Keyed by the archive hash, so entries of different archives do not share
                    // staging files.
                    string stageName = StageName(relative, archive.Sha256);
                    string part = paths.Part(stageName);
                    await using Stream input = entry.Open();
                    await using FileStream output = new FileStream(
                        part, FileMode.Create, FileAccess.Write, FileShare.None, buffer.Length,
                        FileOptions.SequentialScan | FileOptions.Asynchronous
                    );
                    using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    long length = 0;
                    while(true) {
                        int count = await input.ReadAsync(buffer, token);
                        if(count == 0) break;
                        length += count;
                        // Stops an entry that inflates beyond its declared length.
                        if(length > entry.Length) throw new InvalidDataException("Размер файла в архиве больше ожидаемого.");
                        await output.WriteAsync(buffer.AsMemory(0, count), token);
                        hash.AppendData(buffer.AsSpan(0, count));
                        progress?.Report(new InstallProgress("Распаковка", relative, extracted + length, total, managed.Count + 1, files.Count));
                    }
                    if(length != entry.Length) throw new InvalidDataException("Файл в архиве распакован не полностью.");
                    extracted += length;
                    // The hash of the extracted bytes is recorded so later checks can verify each
                    // file against it.
                    managed.Add(new ManagedFile(relative, length, Convert.ToHexString(hash.GetHashAndReset())));
                    entries.Add(new InstallJournalEntry(relative, stageName, File.Exists(path), false));
                }
                progress?.Report(new InstallProgress("Установка игры", "", total, total, files.Count, files.Count));
                Commit(paths, release.Version, executable, managed.ToArray(), entries, token);
            }
            // The archive is deleted only after a successful commit; if anything above throws it
            // stays for a resumed download.
            File.Delete(download);
        }
    }

    /*
     * Проверяет свободное место на локальном диске с буквой.
     */
    private static void RequireFreeSpace(InstallPaths paths, long bytes) {
        string? root = Path.GetPathRoot(paths.Root);
        // Only drive-letter roots such as 'C:\' are checked; any other root skips the check.
        if(root?.Length == 3 && root[1] == ':' && new DriveInfo(root).AvailableFreeSpace < bytes) {
            throw new IOException("Не хватает места на диске для установки игры.");
        }
    }

    /*
     * commit journal -> move files -> update metadata -> remove recovery data
     */
    private static void Commit(
        InstallPaths paths, string version, string executable,
        ManagedFile[] managed, List<InstallJournalEntry> entries, CancellationToken token
    ) {
        token.ThrowIfCancellationRequested();
        // A new id per commit; once metadata holds this id, Recover keeps the new files.
        InstallJournal journal = new InstallJournal(Guid.NewGuid().ToString("N"), entries.ToArray());
        // The journal is on disk before the first move, so a crash mid-loop is rolled back by the
        // next Recover.
        JsonFile.Write(paths.Journal, journal);
        try {
            foreach(InstallJournalEntry entry in journal.Entries) {
                string path = paths.GameFile(entry.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // An existing file is moved to the backup area before the staged file takes its
                // place.
                if(entry.HadPrevious) File.Move(path, paths.Backup(entry.StageName));
                if(!entry.Remove) File.Move(paths.Part(entry.StageName), path);
            }
            JsonFile.Write(paths.Metadata, new InstalledRelease(version, executable, journal.TransactionId, managed));
        } catch {
            // Metadata still holds the old id here, so Recover undoes the moves done so far before
            // the exception is rethrown.
            Recover(paths);
            throw;
        }
        // On success Recover sees the matching id and only deletes backups and the journal.
        Recover(paths);
    }

    /*
     * Если metadata уже содержит TransactionId журнала, удаляются резервные копии.
     * Иначе старые файлы возвращаются на место, новые откатываются в stage.
     * Затем journal удаляется.
     */
    private static void Recover(InstallPaths paths) {
        InstallJournal? journal = JsonFile.Read< InstallJournal >(paths.Journal);
        if(journal == null) return;
        InstalledRelease? metadata = JsonFile.Read< InstalledRelease >(paths.Metadata);
        // Matching ids mean metadata was written, so the new files stay.
        bool committed = journal.TransactionId == metadata?.TransactionId;
        // Reverse order undoes the moves from last to first.
        foreach(InstallJournalEntry entry in journal.Entries.Reverse()) {
            string backup = paths.Backup(entry.StageName);
            if(committed) {
                File.Delete(backup);
            } else {
                string path = paths.GameFile(entry.Path);
                string staged = paths.Part(entry.StageName);
                bool restore = File.Exists(backup);
                // A missing staged file means the move into place ran; if the entry had a backup
                // or was new, the file on disk is the new version and goes back to staging for
                // reuse by a retry.
                if(!entry.Remove && (restore || !entry.HadPrevious)
                && !File.Exists(staged) && File.Exists(path)) {
                    File.Move(path, staged);
                }
                // A backup exists only if its move ran, so restoring it puts the old file back.
                if(restore) File.Move(backup, path);
            }
        }
        // Deleted last, so a crash during recovery repeats it next time.
        File.Delete(paths.Journal);
    }
}
