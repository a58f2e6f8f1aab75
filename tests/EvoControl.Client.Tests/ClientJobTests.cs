/*
 * Integration tests that run the client's ApiClient, UpdateService, DeviceIdentity and settings
 * store against the stub service on a loopback port. One fixture, shared by every test in the
 * class, builds a temporary root with seeded users, two games and an empty release list. It
 * redirects temp and data folders into that root, starts the service and publishes its address in
 * EVOCONTROL_API_URL. Tests that publish a release overwrite releases.json with a single entry.
 */
using System.Net.Http.Json;
using EvoControl.Server;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace EvoControl.Client.Tests;

public sealed class StubServiceFixture : IAsyncLifetime
{
    public string Root { get; } = Directory.CreateTempSubdirectory("evocontrol-tests-").FullName;
    public string Data => Path.Combine(Root, "data");
    private WebApplication? _app;

    public async Task InitializeAsync()
    {
        // Process-wide variables, set before anything runs. The tests later find installation.id
        // and site-integration.json under home/EvoControl, so the client's per-user files land
        // inside Root and are removed with it.
        Environment.SetEnvironmentVariable("TMPDIR", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "home")).FullName);
        Directory.CreateDirectory(Path.Combine(Data, "releases"));
        File.WriteAllText(Path.Combine(Data, "users.json"), """[{"id":"u1","username":"tester","password":"secret","role":"user"}]""");
        File.WriteAllText(Path.Combine(Data, "games.json"), """
            [{"id":"g1","title":"Alpha","vendor":"v","type":"live","thumbnail":"","langs":{}},
             {"id":"g2","title":"Beta","vendor":"v","type":"slot","thumbnail":"","langs":{}}]
            """);
        File.WriteAllText(Path.Combine(Data, "releases.json"), "[]");
        // Port 0 lets the OS pick a free port. The --data switch becomes the configuration key
        // data, which Build reads as its data folder.
        _app = StubService.Build(["--urls", "http://127.0.0.1:0", "--data", Data, "--Logging:LogLevel:Default", "Warning"]);
        await _app.StartAsync();
        // Read after StartAsync, when Urls holds the bound address with the real port.
        Environment.SetEnvironmentVariable("EVOCONTROL_API_URL", _app.Urls.Single());
    }

    public async Task DisposeAsync()
    {
        await _app!.DisposeAsync();
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// IClassFixture gives all tests here one running stub and one root, so saved settings and
/// releases.json carry over between them.
/// </summary>
public sealed class ClientJobTests(StubServiceFixture stub) : IClassFixture<StubServiceFixture>
{
    private readonly ApiClient _api = new();

    private void PublishRelease(string version)
    {
        // The installer text is what the download test reads back. The rewrite leaves only this
        // win-x64 release listed.
        File.WriteAllText(Path.Combine(stub.Data, "releases", $"EvoControl-{version}.exe"), $"installer {version}");
        File.WriteAllText(Path.Combine(stub.Data, "releases.json"),
            $$"""[{"version":"{{version}}","platform":"win-x64","file":"EvoControl-{{version}}.exe","mandatory":false,"notes":"","created_at":""}]""");
    }

    /// <summary>
    /// Signs in over raw HTTP rather than through ApiClient, bypassing the licence activation that
    /// the stub always refuses.
    /// </summary>
    private async Task<string> LoginAsync()
    {
        using var http = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("EVOCONTROL_API_URL")!) };
        var response = await http.PostAsJsonAsync("/v1/auth/login", new LoginRequest("tester", "secret"));
        return (await response.Content.ReadFromJsonAsync<LoginResponse>())!.AccessToken;
    }

    [Fact]
    public async Task Login_is_refused_by_the_licence_activation_and_keeps_the_installation_id()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _api.AuthenticateAsync("tester", "secret", "ANY-KEY"));
        Assert.Equal("라이선스 활성화가 거부되었습니다.", error.Message);
        // The installation id exists even though sign-in failed; the second refused attempt must
        // leave it unchanged.
        var id = File.ReadAllText(Path.Combine(stub.Root, "home", "EvoControl", "installation.id"));

        await Assert.ThrowsAsync<InvalidOperationException>(() => _api.AuthenticateAsync("tester", "secret", "ANY-KEY"));
        Assert.Equal(id, DeviceIdentity.GetOrCreateInstallationId());
        Assert.True(Guid.TryParse(id, out _));
    }

    [Fact]
    public async Task Managed_games_need_a_logged_in_token()
    {
        var games = await _api.GetGamesAsync(await LoginAsync());
        // Order follows games.json.
        Assert.Equal(["Alpha", "Beta"], games.Select(g => g.Title));

        // A token the stub never issued gets the 401 message passed through as the exception text.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _api.GetGamesAsync("unknown"));
        Assert.Equal("로그인이 필요합니다.", error.Message);
    }

    [Fact]
    public async Task Launch_returns_a_play_url_for_that_game()
    {
        var token = await LoginAsync();
        var launch = await _api.LaunchAsync(token, "g2");
        // The stub builds the URL from the request host, so it starts with the API address,
        // followed by a random ticket.
        Assert.StartsWith($"{Environment.GetEnvironmentVariable("EVOCONTROL_API_URL")}/play/g2?ticket=", launch.Url);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _api.LaunchAsync(token, "nope"));
        Assert.Equal("게임을 찾을 수 없습니다.", error.Message);
    }

    [Fact]
    public async Task Update_check_offers_only_a_newer_release()
    {
        var updates = new UpdateService(_api);
        Assert.Null(await updates.CheckAsync());

        PublishRelease(AppVersion.Current);
        // A release equal to the running version is not offered; only a strictly newer one is.
        Assert.Null(await updates.CheckAsync());

        PublishRelease("99.0.0");
        Assert.Equal("99.0.0", (await updates.CheckAsync())?.Version);
    }

    [Fact]
    public async Task Update_download_is_verified_by_sha256()
    {
        PublishRelease("99.0.1");
        var updates = new UpdateService(_api);
        var release = (await updates.CheckAsync())!;
        var progress = new Reports();

        // Progress ends at 100, so the reports are percentages.
        var path = await updates.DownloadAndVerifyAsync(release, progress);
        Assert.Equal("installer 99.0.1", File.ReadAllText(path));
        Assert.Equal(100, progress.Last());

        File.Delete(path);
        // Only the expected hash changes; "00" cannot equal the server's 64-digit hex SHA-256. The
        // earlier file is deleted first so the final check shows the failed download leaves
        // nothing at that path.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => updates.DownloadAndVerifyAsync(release with { Sha256 = "00" }));
        Assert.Equal("업데이트 파일 SHA-256 검증에 실패했습니다.", error.Message);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Site_integration_settings_are_saved_and_an_unreadable_file_loads_as_empty()
    {
        var settings = new SiteIntegrationSettings("Site", "https://site.test/login", "https://site.test/home", "https://site.test/games");
        SiteIntegrationSettingsStore.Save(settings);
        Assert.Equal(settings, SiteIntegrationSettingsStore.Load());

        File.WriteAllText(Path.Combine(stub.Root, "home", "EvoControl", "site-integration.json"), "{ not json");
        // Same, not Equal: unreadable JSON yields the shared Empty instance.
        Assert.Same(SiteIntegrationSettings.Empty, SiteIntegrationSettingsStore.Load());
    }

    /// <summary>
    /// Records every reported value in order, so Last() is the final report.
    /// </summary>
    private sealed class Reports : List<int>, IProgress<int>
    {
        public void Report(int value) => Add(value);
    }
}
