/*
 * Immutable records that describe the JSON shapes exchanged with the server (login, license, game
 * catalog, launch and release data), plus a client session that keeps the access token, an
 * optional license token and the username.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EvoControl.Client;

public sealed record UserInfo(string Id, string Username, string Role);
public sealed record LoginResponse([property: JsonPropertyName("accessToken")] string AccessToken, UserInfo User);
/// <summary>
/// The JsonPropertyName attribute fixes the JSON key whatever naming policy the serializer uses.
/// </summary>
public sealed record LicenseResponse([property: JsonPropertyName("licenseToken")] string LicenseToken, int ExpiresIn);
public sealed record GameInfo(string Id, string Title, string Vendor, string Type, string Thumbnail, Dictionary<string,string> Langs);
public sealed record GamesResponse(List<GameInfo> Games);
public sealed record LaunchResponse(string Url, string ExpiresAt, int RefreshAfterSeconds);
/// <summary>
/// The snake_case keys "download_url" and "created_at" are mapped explicitly to these properties.
/// </summary>
public sealed record ReleaseInfo(
    string Version,
    string Platform,
    [property: JsonPropertyName("download_url")] string DownloadUrl,
    string Sha256,
    bool Mandatory,
    string Notes,
    [property: JsonPropertyName("created_at")] string CreatedAt
);
/// <summary>
/// LicenseToken is nullable, so a session can exist before any license is issued.
/// </summary>
public sealed record ClientSession(string AccessToken, string? LicenseToken, string Username);
