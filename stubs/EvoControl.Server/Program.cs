// Stand-in for the remote EvoControl service, run on this machine in its place: the routes that the client calls,
// answered from a data folder (users.json, games.json, releases.json and releases/; --data <folder>, else data/ beside it).
// Its licence activation always refuses. /play/{id} is a plain page in place of the game's own server.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

EvoControl.Server.StubService.Build(args).Run();

namespace EvoControl.Server
{
    public static class StubService
    {
        private sealed record User(string Id, string Username, string Password, string Role);
        private sealed record Release(string Version, string Platform, string File, bool Mandatory, string Notes, string Created_at);

        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var data = Path.GetFullPath(app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
            var tokens = new ConcurrentDictionary<string, User>();
            var tickets = new ConcurrentDictionary<string, string>();
            string ReleaseFile(string name) => Path.Combine(data, "releases", name);
            T Read<T>(string name) => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(data, name)), Json)!;
            bool LoggedIn(HttpRequest request) => request.Headers.Authorization.ToString() is var header
                && header.StartsWith("Bearer ") && tokens.ContainsKey(header[7..]);
            string? GameTitle(string id) => Read<JsonElement[]>("games.json")
                .Where(g => g.GetProperty("id").GetString() == id).Select(g => g.GetProperty("title").GetString()).FirstOrDefault();

            app.MapPost("/v1/client/activate", () => Error(403, "라이선스 활성화가 거부되었습니다."));

            app.MapPost("/v1/auth/login", (User login) =>
            {
                var user = Read<User[]>("users.json").FirstOrDefault(u => u.Username == login.Username && u.Password == login.Password);
                if (user is null) return Error(401, "아이디 또는 비밀번호가 올바르지 않습니다.");
                var token = NewSecret();
                tokens[token] = user;
                return Results.Json(new { accessToken = token, user = new { user.Id, user.Username, user.Role } });
            });

            app.MapGet("/v1/games/managed", (HttpRequest request) =>
                LoggedIn(request) ? Results.Json(new { games = Read<JsonElement[]>("games.json") }) : Error(401, "로그인이 필요합니다."));

            app.MapPost("/v1/games/{id}/launch", (string id, HttpRequest request) =>
            {
                if (!LoggedIn(request)) return Error(401, "로그인이 필요합니다.");
                if (GameTitle(id) is null) return Error(404, "게임을 찾을 수 없습니다.");
                var ticket = NewSecret();
                tickets[ticket] = id;
                return Results.Json(new
                {
                    url = $"{request.Scheme}://{request.Host}/play/{Uri.EscapeDataString(id)}?ticket={ticket}",
                    expiresAt = DateTimeOffset.UtcNow.AddMinutes(10).ToString("o"),
                    refreshAfterSeconds = 300
                });
            });

            app.MapGet("/play/{id}", (string id, string? ticket) =>
                ticket is not null && tickets.TryGetValue(ticket, out var issued) && issued == id && GameTitle(id) is { } title
                    ? Results.Content($"<!doctype html><title>EvoControl</title><h1>{WebUtility.HtmlEncode(title)}</h1>", "text/html; charset=utf-8")
                    : Results.NotFound());

            app.MapGet("/v1/client/releases/latest", (string platform, HttpRequest request) =>
            {
                var release = Read<Release[]>("releases.json")
                    .Where(r => r.Platform == platform && File.Exists(ReleaseFile(r.File)))
                    .MaxBy(r => Version.Parse(r.Version.TrimStart('v', 'V')));
                if (release is null) return Error(404, "배포된 버전이 없습니다.");
                var bytes = File.ReadAllBytes(ReleaseFile(release.File));
                return Results.Json(new
                {
                    release.Version,
                    release.Platform,
                    download_url = $"{request.Scheme}://{request.Host}/downloads/{Uri.EscapeDataString(release.File)}",
                    sha256 = Convert.ToHexString(SHA256.HashData(bytes)),
                    release.Mandatory,
                    release.Notes,
                    release.Created_at
                });
            });

            app.MapGet("/downloads/{file}", (string file) =>
                File.Exists(ReleaseFile(file))
                    ? Results.File(ReleaseFile(file), "application/octet-stream")
                    : Error(404, "파일을 찾을 수 없습니다."));

            return app;
        }

        private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

        private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    }
}
