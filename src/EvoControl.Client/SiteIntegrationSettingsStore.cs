/*
 * Keeps four site strings as indented JSON in an EvoControl folder under local application data.
 * Load falls back to Empty when the file is missing, unreadable or deserializes to null, and Save
 * creates the folder before overwriting the file.
 */
using System;
using System.IO;
using System.Text.Json;

namespace EvoControl.Client;

public sealed record SiteIntegrationSettings(string Name, string LoginUrl, string SuccessUrl, string AfterLoginUrl)
{
    public static SiteIntegrationSettings Empty { get; } = new("", "", "", "");
}

public static class SiteIntegrationSettingsStore
{
    /// <summary>
    /// Web defaults write camelCase property names and match them case-insensitively when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvoControl");
    private static readonly string FilePath = Path.Combine(Folder, "site-integration.json");

    public static SiteIntegrationSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return SiteIntegrationSettings.Empty;
            return JsonSerializer.Deserialize<SiteIntegrationSettings>(File.ReadAllText(FilePath), Json) ?? SiteIntegrationSettings.Empty;
        }
        catch
        {
            // Any exception, such as malformed JSON, yields Empty instead of reaching the caller.
            return SiteIntegrationSettings.Empty;
        }
    }

    public static void Save(SiteIntegrationSettings settings)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Json));
    }
}
