using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Welberia.Launcher;

/// <summary>
/// A file on Google Drive, by its id; in the manifest JSON it is an object {"id": "…"}.
/// </summary>
internal sealed record DriveFile(string Id)
{
    // A bare id, or a sharing link on drive.google.com or docs.google.com that carries the id
    // after /file/d/ or in an id= query parameter.
    static readonly Regex Link = new(
        @"^(?:https://(?:drive|docs)\.google\.com/(?:[^?#\s]*/)?(?:file/d/|[^?#\s]*\?(?:[^#\s]*&)?id=))?(?<id>[A-Za-z0-9_-]{20,})(?:[/?&#]\S*)?$",
        RegexOptions.CultureInvariant);

    public static DriveFile Parse(string value)
    {
        Match match = Link.Match(value.Trim());
        if (!match.Success)
            throw new InvalidDataException("Ссылка на манифест не похожа на ссылку Google Drive.");
        return new DriveFile(match.Groups["id"].Value);
    }
}

/// <summary>
/// Reads files from Google Drive through the Drive API v3, streaming and resumable.
/// </summary>
internal sealed class DriveClient(HttpClient http, string apiKey)
{
    // The launcher's HttpClient has no timeout, so each wait for Drive is bounded here; the
    // resulting cancellation, with the caller's token untouched, is reported as Drive not answering.
    static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

    public async Task<HttpResponseMessage> Open(DriveFile? file, long start, CancellationToken token)
    {
        if (file is null)
            throw new InvalidDataException("В манифесте нет ссылки Google Drive для файла.");
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"https://www.googleapis.com/drive/v3/files/{Uri.EscapeDataString(file.Id)}?alt=media&key={Uri.EscapeDataString(apiKey)}");
        if (start > 0)
            request.Headers.Range = new RangeHeaderValue(start, null);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(StallTimeout);
        // Only the headers are awaited, so Download streams the body and can resume it.
        return await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
    }

    public static void EnsureSuccess(HttpResponseMessage response)
    {
        // A redirect counts as a failure too: the launcher's handler follows none.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"Google Drive ответил ошибкой {(int)response.StatusCode} ({response.ReasonPhrase}).",
                null, response.StatusCode);
    }

    public static async Task<int> Read(Stream input, byte[] buffer, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(StallTimeout);
        return await input.ReadAsync(buffer, timeout.Token);
    }

    public async Task<ReleaseManifest> GetManifest(DriveFile file, CancellationToken token)
    {
        using HttpResponseMessage response = await Open(file, 0, token);
        EnsureSuccess(response);
        byte[] body = await response.Content.ReadAsByteArrayAsync(token);
        ReleaseManifest? manifest = body.Length == 0 ? null : JsonSerializer.Deserialize<ReleaseManifest>(body, JsonFile.Options);
        if (manifest is not { FormatVersion: 1 })
            throw new InvalidDataException("Манифест релиза пуст или его версия не поддерживается.");
        return manifest;
    }
}
