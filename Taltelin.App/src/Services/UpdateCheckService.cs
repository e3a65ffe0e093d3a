/*
 * Downloads a small key=value version file from a fixed HTTPS address and parses it into an
 * AppUpdate. The download has a 10-second timeout, a 16 KiB limit and no redirect following on the
 * shared client.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;

namespace Taltelin.App.Services;

public sealed class UpdateCheckService
{
    public static Uri VersionUri { get; } =
        new("https://updates.example/appversion.txt");

    /// <summary>
    /// With redirects disabled, a 3xx reply reaches EnsureSuccessStatusCode and throws.
    /// </summary>
    private static readonly HttpClient SharedClient = new(new HttpClientHandler
    {
        AllowAutoRedirect = false
    });

    private const int MaximumResponseBytes = 16 * 1024;
    private readonly HttpClient http;

    public UpdateCheckService(HttpClient? client = null)
    {
        http = client ?? SharedClient;
    }

    public async Task<AppUpdate> CheckAsync(CancellationToken token = default)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        using HttpResponseMessage response = await http.GetAsync(
                VersionUri,
                HttpCompletionOption.ResponseHeadersRead,
                timeout.Token)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A missing Content-Length compares as false, so such responses rely on the bounded read
        // below.
        if (response.Content.Headers.ContentLength > MaximumResponseBytes)
            throw new InvalidDataException("Het versiebestand is te groot.");

        // The entity is tiny; read a bounded prefix so a redirect or server
        // mistake cannot turn a silent startup check into a large download.
        await using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        // One spare byte detects oversize; e.g. a 16385-byte body fills the buffer, and used then
        // exceeds the limit.
        byte[] bytes = new byte[MaximumResponseBytes + 1];
        var used = 0;
        while (used < bytes.Length)
        {
            int read = await stream.ReadAsync(bytes.AsMemory(used), timeout.Token).ConfigureAwait(false);
            if (read == 0) break;
            used += read;
        }
        if (used > MaximumResponseBytes)
            throw new InvalidDataException("Het versiebestand is te groot.");

        // The decoder emits no byte order mark and throws on invalid UTF-8 instead of substituting
        // characters.
        return Parse(new System.Text.UTF8Encoding(false, true).GetString(bytes, 0, used));
    }

    internal static AppUpdate Parse(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Trimming each line also strips the carriage return from CRLF endings.
        foreach (string raw in text.TrimStart('\uFEFF').Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            int separator = line.IndexOf('=');
            // A separator index of -1 (no '=') or 0 (empty key) is rejected, as is a repeated key
            // in any casing; values may contain further '=' characters.
            if (separator <= 0 || !values.TryAdd(line[..separator].Trim(), line[(separator + 1)..].Trim()))
                throw new InvalidDataException("Het versiebestand bevat een ongeldige regel.");
        }
        // version, release_date as yyyy-MM-dd, and an absolute HTTPS download_url with a host and
        // no user info are required; notes is optional and defaults to empty.
        if (!values.TryGetValue("version", out string? versionText) ||
            !Version.TryParse(versionText, out Version? version) ||
            !values.TryGetValue("release_date", out string? dateText) ||
            !DateOnly.TryParseExact(
                dateText,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateOnly releaseDate) ||
            !values.TryGetValue("download_url", out string? urlText) ||
            !Uri.TryCreate(urlText, UriKind.Absolute, out Uri? download) ||
            download.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrEmpty(download.Host) ||
            !string.IsNullOrEmpty(download.UserInfo))
        {
            throw new InvalidDataException("Het versiebestand bevat ontbrekende of ongeldige gegevens.");
        }
        return new AppUpdate(version, releaseDate, download, values.GetValueOrDefault("notes", ""));
    }
}
