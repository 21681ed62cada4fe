// STAND-IN for Google Drive, which can't be reached from here. An in-process ASP.NET Core app on
// TestHost that serves the files of one folder, by file name as the Drive file id, the way the
// Drive API v3 serves file content: GET /drive/v3/files/{id}?alt=media&key=…. Ranges are left to
// the framework's own range processing. It serves bytes and computes nothing for the launcher;
// no network is used, since its handler goes into the HttpClient handed to DriveClient.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;

namespace Welberia.Launcher;

/// <summary>
/// Google Drive stand-in over a folder; see the top of this file.
/// </summary>
internal sealed class DriveStandIn(WebApplication app) : IAsyncDisposable
{
    public HttpMessageHandler Handler => app.GetTestServer().CreateHandler();

    public static async Task<DriveStandIn> Start(string folder)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseTestServer();
        WebApplication app = builder.Build();
        app.MapGet("/drive/v3/files/{id}", (string id, string? alt, string? key) =>
        {
            string path = Path.Combine(folder, Path.GetFileName(id));
            return string.IsNullOrEmpty(key) ? Results.StatusCode(StatusCodes.Status403Forbidden)
                : alt != "media" ? Results.BadRequest()
                : File.Exists(path) ? Results.File(path, "application/octet-stream", enableRangeProcessing: true)
                : Results.NotFound();
        });
        await app.StartAsync();
        return new DriveStandIn(app);
    }

    public ValueTask DisposeAsync() => app.DisposeAsync();
}
