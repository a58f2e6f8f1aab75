/*
 * Wraps the server's HTTP API, the client's local identity and its update logic. ApiClient sends
 * JSON requests over one HttpClient, adding a bearer token where required. It passes responses
 * through ReadAsync, which either deserializes the body or throws an InvalidOperationException
 * carrying the server's error text. DeviceIdentity keeps a per-install ID file and a machine
 * fingerprint, which AuthenticateAsync sends during activation. UpdateService compares the latest
 * release with AppVersion.Current, then downloads the installer to a temp folder with progress,
 * checks its SHA-256 and starts it.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvoControl.Client;

public sealed class ApiClient
{
    /// <summary>
    /// The base address comes from the EVOCONTROL_API_URL environment variable when it is set,
    /// otherwise from a built-in default; requests time out after 20 seconds.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("EVOCONTROL_API_URL") ?? "https://service.example"),
        Timeout = TimeSpan.FromSeconds(20)
    };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<ClientSession> AuthenticateAsync(string username, string password, string licenseKey, CancellationToken cancellationToken = default)
    {
        var installationId = DeviceIdentity.GetOrCreateInstallationId();
        var license = await PostAsync<LicenseResponse>(
            "/v1/client/activate",
            new LicenseRequest(username, password, licenseKey, installationId, DeviceIdentity.Fingerprint(), AppVersion.Current),
            cancellationToken);
        // Login runs only after activation succeeds, since a failed activation throws out of
        // PostAsync first; the session pairs the login access token with the license token.
        var login = await PostAsync<LoginResponse>("/v1/auth/login", new LoginRequest(username, password), cancellationToken);
        return new ClientSession(login.AccessToken, license.LicenseToken, login.User.Username);
    }

    public async Task<List<GameInfo>> GetGamesAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/v1/games/managed");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _http.SendAsync(request, cancellationToken);
        var data = await ReadAsync<GamesResponse>(response, cancellationToken);
        return data.Games;
    }

    public async Task<LaunchResponse> LaunchAsync(string accessToken, string gameId, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"/v1/games/{Uri.EscapeDataString(gameId)}/launch")
        {
            Content = JsonContent.Create(new { })
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _http.SendAsync(request, cancellationToken);
        return await ReadAsync<LaunchResponse>(response, cancellationToken);
    }

    public async Task<ReleaseInfo?> GetLatestReleaseAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _http.GetAsync("/v1/client/releases/latest?platform=win-x64", cancellationToken);
        // A 404 means no release is published for this platform and is reported as null rather
        // than as an error.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        return await ReadAsync<ReleaseInfo>(response, cancellationToken);
    }

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken token)
    {
        using var response = await _http.PostAsJsonAsync(path, body, Json, token);
        return await ReadAsync<T>(response, token);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken token)
    {
        if (response.IsSuccessStatusCode)
        {
            return (await response.Content.ReadFromJsonAsync<T>(Json, token))!;
        }

        var text = await response.Content.ReadAsStringAsync(token);
        try
        {
            // The InvalidOperationException thrown here passes through, because the catch handles
            // only a JsonException from a non-JSON body; for example, an HTML 502 page yields a
            // message ending in (502).
            var error = JsonDocument.Parse(text).RootElement.GetProperty("error").GetString();
            throw new InvalidOperationException(error ?? "서버 요청 오류");
        }
        catch (JsonException)
        {
            throw new InvalidOperationException($"서버 요청 오류 ({(int)response.StatusCode})");
        }
    }
}

public static class DeviceIdentity
{
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvoControl");
    private static readonly string FilePath = Path.Combine(Folder, "installation.id");

    public static string GetOrCreateInstallationId()
    {
        Directory.CreateDirectory(Folder);
        if (File.Exists(FilePath))
        {
            return File.ReadAllText(FilePath).Trim();
        }

        var id = Guid.NewGuid().ToString();
        File.WriteAllText(FilePath, id);
        return id;
    }

    public static string Fingerprint()
    {
        // Combines machine name, OS version and processor count, so renaming the machine changes
        // the hash; the output is 64 uppercase hex characters.
        var raw = $"{Environment.MachineName}|{Environment.OSVersion.Version}|{Environment.ProcessorCount}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    public static string WebViewProfileFolder()
    {
        var path = Path.Combine(Folder, "WebView2");
        Directory.CreateDirectory(path);
        return path;
    }
}

public sealed class UpdateService
{
    private readonly ApiClient _api;
    public UpdateService(ApiClient api) => _api = api;

    public async Task<ReleaseInfo?> CheckAsync(CancellationToken token = default)
    {
        var release = await _api.GetLatestReleaseAsync(token);
        // Returns the release only when both versions parse and the server's is strictly higher;
        // an equal, older or unparsable version gives null.
        return release is not null && IsNewer(release.Version, AppVersion.Current) ? release : null;
    }

    public async Task<string> DownloadAndVerifyAsync(ReleaseInfo release, IProgress<int>? progress = null, CancellationToken token = default)
    {
        var extension = Path.GetExtension(new Uri(release.DownloadUrl).AbsolutePath);
        // Falls back to .exe when the download URL path has no extension, such as a path ending in
        // /latest.
        if (string.IsNullOrWhiteSpace(extension)) extension = ".exe";
        // Each version gets its own temp folder, and File.Create overwrites any file left there by
        // an earlier attempt.
        var folder = Path.Combine(Path.GetTempPath(), "EvoControl", "Updates", release.Version);
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, $"EvoControl-{release.Version}{extension}");

        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        using var response = await http.GetAsync(release.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        await using var input = await response.Content.ReadAsStreamAsync(token);
        await using var output = File.Create(target);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, token)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), token);
            received += read;
            if (total is > 0)
            {
                // The percent is computed in long arithmetic, so 40,960 of 163,840 bytes reports
                // 25; without a Content-Length header no progress is reported.
                progress?.Report((int)(received * 100 / total.Value));
            }
        }

        await output.FlushAsync(token);
        // Closed before hashing so that all bytes are on disk and the file can be read back in
        // full.
        output.Close();
        var actual = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(target)));
        if (!actual.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // A mismatched file is deleted before throwing, so it never reaches LaunchInstaller.
            File.Delete(target);
            throw new InvalidOperationException("업데이트 파일 SHA-256 검증에 실패했습니다.");
        }

        return target;
    }

    public static void LaunchInstaller(string path)
    {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private static bool IsNewer(string latest, string current)
    {
        // A leading v is stripped, so v1.2.0 compares as 1.2.0, and 1.10.0 is newer than 1.9.0
        // because Version compares each component numerically.
        return Version.TryParse(latest.TrimStart('v', 'V'), out var latestVersion) &&
               Version.TryParse(current.TrimStart('v', 'V'), out var currentVersion) &&
               latestVersion > currentVersion;
    }
}
