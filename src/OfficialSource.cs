/*
 * Fetches the client manifest and the client archive over HTTP through one owned HttpClient.
 * Timeouts are set per call with linked cancellation tokens rather than on the client.
 * GetManifestAsync buffers at most 32 MiB within 30 seconds, then deserializes with Origins.Json
 * and validates the result. DownloadAsync streams the archive from the manifest's validated URL
 * into a new file. It holds the size to the manifest, and reports progress as 0–40 percent of the
 * overall operation. Dispose releases the HttpClient.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace OriginsLauncher.Core;

public sealed class OfficialSource : IArtifactSource, IDisposable
{
    private readonly HttpClient client;

    public OfficialSource()
    {
        // Перенаправления не выполняются: неверный хост, схема или путь дают
        // отказ, а не подмену файла.
        client = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None
        })
        { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("OriginsLauncher/1.0");
    }

    public async Task<ClientManifest> GetManifestAsync(CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        using var response = await client.GetAsync(Origins.ManifestUrl,
            HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        // The header check rejects early. The loop check below still applies when the length is
        // absent or understated. The limit is 33,554,432 bytes.
        if (response.Content.Headers.ContentLength > 32 * 1024 * 1024)
            throw new LauncherException("Манифест слишком велик.");
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var data = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, timeout.Token)) != 0)
        {
            if (data.Length + read > 32 * 1024 * 1024) throw new LauncherException("Манифест слишком велик.");
            await data.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
        }
        var manifest = JsonSerializer.Deserialize<ClientManifest>(data.ToArray(), Origins.Json)
                       ?? throw new LauncherException("Пустой манифест клиента.");
        // Validation runs before the manifest is returned, so callers only receive manifests that
        // passed it.
        manifest.Validate();
        return manifest;
    }

    public async Task DownloadAsync(ClientManifest manifest, string destination, IProgress<TransferProgress>? progress, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromMinutes(60)); // защита от зависшей передачи
        // Waiting for headers gets 45 seconds inside the 60-minute overall limit.
        using var headers = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token);
        headers.CancelAfter(TimeSpan.FromSeconds(45));
        using var response = await client.GetAsync(ClientManifest.ValidateUrl(manifest.DownloadUrl),
            HttpCompletionOption.ResponseHeadersRead, headers.Token);
        // The header deadline is switched off once headers arrive, so the 45 seconds apply only to
        // that wait.
        headers.CancelAfter(Timeout.InfiniteTimeSpan);
        response.EnsureSuccessStatusCode();
        // A missing Content-Length is accepted. Size is then enforced by the read loop.
        if (response.Content.Headers.ContentLength is { } length && length != manifest.Size)
            throw new LauncherException("Размер загрузки не совпадает с манифестом.");

        await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
        // CreateNew throws if the destination already exists, so an existing file is never
        // overwritten.
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            128 * 1024, useAsync: true);
        var buffer = new byte[128 * 1024];
        long received = 0;
        var clock = Stopwatch.StartNew();
        var last = TimeSpan.Zero;
        while (true)
        {
            // Each read gets a fresh 60-second window. A read that waits longer cancels the
            // download with an OperationCanceledException.
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token);
            stall.CancelAfter(TimeSpan.FromSeconds(60));
            var read = await input.ReadAsync(buffer, stall.Token);
            if (read is 0) break;
            received += read;
            if (received > manifest.Size) throw new LauncherException("Загрузка превысила размер из манифеста.");
            await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
            // Progress is reported at most about once per 100 ms.
            if (clock.Elapsed - last > TimeSpan.FromMilliseconds(100))
            {
                last = clock.Elapsed;
                // Percent is scaled to 0–40, so 50 MB of 200 MB reports 10. Speed is the average
                // since start. The 0.1-second floor keeps the first reports from dividing by
                // almost zero.
                progress?.Report(new TransferProgress("Загрузка клиента", 40.0 * received / manifest.Size,
                    $"{received / 1048576.0:F1} / {manifest.Size / 1048576.0:F1} МБ · {received / 1048576.0 / Math.Max(clock.Elapsed.TotalSeconds, .1):F1} МБ/с", true));
            }
        }
        // Data is forced to disk before the final size check is made.
        await output.FlushAsync(token); output.Flush(flushToDisk: true);
        // A stream that ends short, for example 150 of 200 MB, ends in this error.
        if (received != manifest.Size) throw new LauncherException("Загрузка оборвалась. Клиент не изменён; попробуй ещё раз.");
    }

    public void Dispose() => client.Dispose();
}
