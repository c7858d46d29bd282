using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Two small files kept in the data directory beside device_registration.json: this install's own
/// identifier (for devices registered per install rather than per machine), and the hardware
/// identifier remembered across a device reset so the next registration adopts the old device.
/// A file that cannot be read or written is logged and treated as absent.
/// </summary>
public static class DeviceInstallId
{
    private const string InstallIdFileName = "device_install_id.txt";
    private const string ResetHardwareIdFileName = "device_reset_hardware_id.txt";

    /// <summary>This install's identifier, created and stored on first use.</summary>
    public static string GetOrCreate(string dataDirectory, ILogger logger)
    {
        var path = Path.Combine(dataDirectory, InstallIdFileName);
        var existing = Read(path, logger);
        if (!string.IsNullOrEmpty(existing)) return existing;

        var id = Guid.NewGuid().ToString("N");
        Write(path, id, logger);
        return id;
    }

    /// <summary>Remembers the identifier the device is registered under, before its registration is cleared.</summary>
    public static void SaveResetHardwareId(string dataDirectory, string hardwareId, ILogger logger) =>
        Write(Path.Combine(dataDirectory, ResetHardwareIdFileName), hardwareId, logger);

    /// <summary>The identifier remembered at the last reset, or null.</summary>
    public static string? ReadResetHardwareId(string dataDirectory, ILogger logger) =>
        Read(Path.Combine(dataDirectory, ResetHardwareIdFileName), logger);

    /// <summary>Forgets the remembered identifier once a new registration holds it.</summary>
    public static void DeleteResetHardwareId(string dataDirectory, ILogger logger)
    {
        var path = Path.Combine(dataDirectory, ResetHardwareIdFileName);
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Could not delete {Path}", path);
        }
    }

    private static string? Read(string path, ILogger logger)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var value = File.ReadAllText(path).Trim();
            return value.Length == 0 ? null : value;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Could not read {Path}", path);
            return null;
        }
    }

    private static void Write(string path, string value, ILogger logger)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
            File.WriteAllText(path, value);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Could not write {Path}", path);
        }
    }
}
