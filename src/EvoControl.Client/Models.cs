/*
 * Two immutable records that hold credentials and compare by value.
 */
namespace EvoControl.Client;

/// <summary>
/// Adds the license key and install, device and version details to the credentials.
/// </summary>
public sealed record LicenseRequest(string Username, string Password, string LicenseKey, string InstallationId, string DeviceFingerprint, string AppVersion);
public sealed record LoginRequest(string Username, string Password);
