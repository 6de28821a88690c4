/*
 * Internet speed test against an HTTP speed-test server: latency is the best of several tiny
 * requests, download streams a large response and upload posts chunks, each for a few seconds,
 * reporting the running Mbps as SpeedSample values. The server answers GET /__down?bytes=N with N
 * bytes and accepts POST /__up; the default is Cloudflare's public speed-test endpoint.
 */
using System.Diagnostics;
using System.Net.Http;

namespace QuanoNix.Services;

public sealed record SpeedSample(double Mbps, string Phase);

public sealed class SpeedTestService
{
    public const string DefaultServer = "https://speed.cloudflare.com";
    private const long DownloadBytes = 90_000_000; // the default server refuses 100 MB or more
    private const int UploadChunk = 2_000_000;
    private static readonly TimeSpan PhaseLength = TimeSpan.FromSeconds(8);

    private readonly string _server;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public SpeedTestService(string server = DefaultServer) => _server = server.TrimEnd('/');

    /// <summary>Host the last download came from.</summary>
    public string DownloadSource { get; private set; } = "";

    /// <summary>Best round trip of five empty requests, in milliseconds.</summary>
    public async Task<double> MeasureLatencyAsync(IProgress<SpeedSample>? progress, CancellationToken ct)
    {
        progress?.Report(new SpeedSample(0, "Measuring ping"));
        var best = double.MaxValue;
        for (int i = 0; i < 5; i++)
        {
            var clock = Stopwatch.StartNew();
            using var response = await _http.GetAsync(_server + "/__down?bytes=0", HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            best = Math.Min(best, clock.Elapsed.TotalMilliseconds);
        }
        return best;
    }

    public async Task<double> MeasureDownloadAsync(IProgress<SpeedSample>? progress, CancellationToken ct)
    {
        var uri = new Uri(_server + "/__down?bytes=" + DownloadBytes);
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        DownloadSource = uri.Host;
        await using var body = await response.Content.ReadAsStreamAsync(ct);

        var buffer = new byte[81920];
        long total = 0;
        var clock = Stopwatch.StartNew();
        int read;
        while (clock.Elapsed < PhaseLength && (read = await body.ReadAsync(buffer, ct)) > 0)
        {
            total += read;
            progress?.Report(new SpeedSample(Mbps(total, clock.Elapsed), "Testing download"));
        }
        return Mbps(total, clock.Elapsed);
    }

    public async Task<double> MeasureUploadAsync(IProgress<SpeedSample>? progress, CancellationToken ct)
    {
        var chunk = new byte[UploadChunk];
        Random.Shared.NextBytes(chunk);
        long total = 0;
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < PhaseLength)
        {
            using var content = new ByteArrayContent(chunk);
            using var response = await _http.PostAsync(_server + "/__up", content, ct);
            response.EnsureSuccessStatusCode();
            total += chunk.Length;
            progress?.Report(new SpeedSample(Mbps(total, clock.Elapsed), "Testing upload"));
        }
        return Mbps(total, clock.Elapsed);
    }

    private static double Mbps(long bytes, TimeSpan elapsed) =>
        elapsed.TotalSeconds <= 0 ? 0 : bytes * 8 / elapsed.TotalSeconds / 1_000_000;

    /// <summary>A plain-words band for a speed in Mbps.</summary>
    public static string Rating(double mbps) => mbps switch
    {
        < 5 => "Slow",
        < 25 => "Fine for browsing",
        < 100 => "Good",
        < 500 => "Fast",
        _ => "Very fast",
    };
}
