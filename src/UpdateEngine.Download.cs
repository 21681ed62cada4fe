/*
 * Provides the download, verification, staging-name and locking helpers that the install
 * operations share. Download resumes a staged file from its current length with a ranged request
 * and checks the response headers against the manifest size. It then appends the body and verifies
 * size and SHA-256 with Matches, retrying once from zero if the hash fails. StageName gives the
 * file name that lets a later run find the same partial download.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Welberia.Launcher;

internal sealed partial class UpdateEngine {
    /*
     * Скачивает и проверяет файл.
     */
    private async Task Download(
        ReleaseFile file, string path, Action<long> report, CancellationToken token
    ) {
        FileInfo partial = new FileInfo(path);
        // A staged file longer than the manifest size cannot be a valid prefix, so it is discarded
        // before the resume offset is computed.
        if(partial.Exists && partial.Length > file.Size) partial.Delete();
        // A complete, correct staged file is reported as done without any request.
        if(await Matches(path, file.Size, file.Sha256, token)) {
            report(file.Size);
            return;
        }
        // Two passes: a refused range or a hash mismatch deletes the file, so the second pass
        // starts from zero.
        for(int attempt = 0; attempt < 2; attempt++) {
            partial.Refresh();
            // Resume offset, e.g. size 1000 with 400 bytes on disk gives 400; a missing or
            // full-length file gives 0.
            long start = partial.Exists && partial.Length < file.Size ? partial.Length : 0;
            report(start);
            if(file.Size == 0) {
                await File.WriteAllBytesAsync(path, [ ], token);
            } else {
                using(HttpResponseMessage response = await drive.Open(file.Drive, start, token)) {
                    // The server refused the resume range, so the partial is dropped and the next
                    // pass starts from zero.
                    if(start > 0 && response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable) {
                        File.Delete(path);
                        continue;
                    }
                    DriveClient.EnsureSuccess(response);
                    if(file.Path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                    && response.Content.Headers.ContentType?.MediaType == "text/html") {
                        throw new IOException("Google Drive вернул страницу вместо архива. Проверьте доступ по ссылке.");
                    }
                    if(response.StatusCode == System.Net.HttpStatusCode.PartialContent) {
                        System.Net.Http.Headers.ContentRangeHeaderValue? range = response.Content.Headers.ContentRange;
                        // A 206 reply must span exactly from start to the last byte of the file,
                        // otherwise the partial is unusable.
                        if(range is null || range.From != start || range.To != file.Size - 1
                        || range.Length != file.Size) {
                            File.Delete(path);
                            throw new IOException("Google Drive вернул неверный диапазон для " + file.Path);
                        }
                    } else if(response.StatusCode == System.Net.HttpStatusCode.OK) {
                        // A 200 reply carries the whole file, so the output below is recreated
                        // rather than appended.
                        start = 0;
                    } else {
                        throw new IOException("Google Drive вернул неожиданный ответ для " + file.Path);
                    }
                    // Content-Length, when present, must equal the remaining bytes, e.g. 1000 -
                    // 400 = 600.
                    if(response.Content.Headers.ContentLength is long declared
                    && declared != file.Size - start) {
                        throw new IOException("Размер файла на Google Drive отличается от манифеста: " + file.Path);
                    }
                    await using(Stream input = await response.Content.ReadAsStreamAsync(token))
                    await using(FileStream output = new FileStream(
                        path, start == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write,
                        FileShare.None, 1 << 17, FileOptions.SequentialScan | FileOptions.Asynchronous
                    )) {
                        byte[] buffer = new byte[1 << 17];
                        while(true) {
                            int count = await DriveClient.Read(input, buffer, token);
                            if(count == 0) break;
                            // Stops before writing past the manifest size, so the staged file
                            // never grows beyond it.
                            if(start + count > file.Size) throw new IOException("Google Drive вернул файл больше указанного в манифесте.");
                            await output.WriteAsync(buffer.AsMemory(0, count), token);
                            start += count;
                            report(start);
                        }
                        // A stream that ends early leaves the partial on disk for a later resume.
                        if(start != file.Size) throw new IOException("Скачивание прервалось. Повторите загрузку для продолжения.");
                    }
                }
            }
            if(await Matches(path, file.Size, file.Sha256, token)) {
                report(file.Size);
                return;
            }
            File.Delete(path);
        }
        throw new IOException("Контрольная сумма файла не совпадает с манифестом: " + file.Path);
    }

    private static async Task< bool > Matches(string path, long size, string sha256, CancellationToken token) {
        FileInfo info = new FileInfo(path);
        // Length is compared first, so a missing or wrong-sized file is rejected without being
        // read.
        if(!info.Exists || info.Length != size) return false;
        await using FileStream stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 17,
            FileOptions.SequentialScan | FileOptions.Asynchronous
        );
        string hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
        return hash.Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static string StageName(string path, string hash) {
        // Upper-casing makes the name ignore path and hash casing, so the same pair maps to the
        // same hex name on every run.
        byte[] source = Encoding.UTF8.GetBytes(path.ToUpperInvariant() + "\n" + hash.ToUpperInvariant());
        return Convert.ToHexString(SHA256.HashData(source));
    }

    /*
     * Только одна операция над рабочей папкой игры.
     */
    private static FileStream Lock(InstallPaths paths) {
        try {
            // FileShare.None makes a second open fail while the returned stream is held; callers
            // keep it in a using block for the whole operation.
            return new FileStream(paths.Lock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        } catch(IOException ex) {
            throw new IOException("Папка игры используется другим экземпляром лаунчера.", ex);
        }
    }
}
