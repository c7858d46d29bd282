using System.Net;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Drops a marker file beside device_registration.json when the sync server returns a
/// 401 WITH the canonical "device_revoked" body code (NOT just any 401 — a mis-authed
/// request is also a 401 but must NOT be treated as a revocation signal, or healthy
/// devices would get wedged).
///
/// DeviceResetCheck reads this file at startup and resets the device.
/// </summary>
public static class DeviceRevocationFlag
{
    // File next to device_registration.json.
    public const string FileName = "device_revoked.flag";

    public const string ErrorCode = "device_revoked";

    /// <summary>
    /// Marker path for a given registration-file path.
    /// </summary>
    public static string PathFor(string registrationFilePath)
        => Path.Combine(Path.GetDirectoryName(registrationFilePath) ?? "",
                        FileName);

    /// <summary>True only for a 401 whose body carries the canonical "device_revoked" code.</summary>
    public static bool IsRevocationResponse(HttpStatusCode statusCode, string? responseBody)
    {
        // The body match is a case-insensitive substring search, so the code matches anywhere in
        // the text, not just in a parsed error field.
        return statusCode == HttpStatusCode.Unauthorized &&
            responseBody != null &&
            responseBody.Contains(ErrorCode, StringComparison.OrdinalIgnoreCase);
    }

    public static bool Exists(string registrationFilePath) => File.Exists(PathFor(registrationFilePath));

    public static void Write(string registrationFilePath, string deviceName, ILogger logger)
    {
        var path = PathFor(registrationFilePath);
        try
        {
            // An existing flag is never overwritten, so the first detection time is kept. The
            // error is still logged on every call.
            if (!File.Exists(path))
                File.WriteAllText(path,
                    $"revokedDetectedUtc={DateTime.UtcNow:O}\ndevice={deviceName}\n");
            logger.LogError(
                "Sync server rejected this device as REVOKED ({Device}). Sync stopped; local data will be archived and the registration cleared on the next start. Flag: {Flag}",
                deviceName, path);
        }
        catch (Exception markerEx)
        {
            logger.LogError(markerEx,
                "Sync server rejected this device as REVOKED ({Device}) but the marker file could not be written to {Flag}",
                deviceName, path);
        }
    }

    public static void Delete(string registrationFilePath)
    {
        var path = PathFor(registrationFilePath);
        // Deleting a flag that is not there does nothing; only a failed delete of an existing file
        // throws.
        if (File.Exists(path)) File.Delete(path);
    }
}

/// <summary>
/// This device's API token was rejected as revoked. Sync must stop; an administrator
/// needs to re-enrol the device.
/// </summary>
public class DeviceRevokedException : Exception
{
    public DeviceRevokedException(string deviceName)
        : base($"This device ({deviceName}) has been revoked on the sync server. Sync stopped.")
    {
        DeviceName = deviceName;
    }

    public string DeviceName { get; }
}
