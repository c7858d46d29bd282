using System;
using System.IO;

namespace Flex.Services;

/// <summary>
/// Safety checks that run before the application initializes.
/// These ensure we don't accidentally create databases in the wrong location.
/// </summary>
public static class StartupSafetyChecks
{
    /// <summary>
    /// Ensures ASPNETCORE_ENVIRONMENT is set correctly when running from an installed location.
    /// This is the primary defense against creating databases in the wrong location.
    /// </summary>
    public static void EnsureProductionEnvironment()
    {
        // If already explicitly set, don't override
        var currentEnv = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
        // Any non-empty value, such as Development, is left alone.
        if (!string.IsNullOrEmpty(currentEnv))
            return;

        // Check if we're running from the expected installation location
        var exePath = Environment.ProcessPath ?? AppContext.BaseDirectory;
        // When ProcessPath is null, AppContext.BaseDirectory ends with a separator, and
        // GetDirectoryName strips only that. In both cases exeDir is the app's folder.
        var exeDir = Path.GetDirectoryName(exePath) ?? "";

        var expectedInstallDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "Flex");

        // Trimming the trailing separator and lower-casing let "...\Programs\Flex\" and
        // "...\programs\flex" match.
        var normalizedExeDir = Path.GetFullPath(exeDir).TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant();
        var normalizedExpectedDir = Path.GetFullPath(expectedInstallDir).TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant();

        if (normalizedExeDir == normalizedExpectedDir)
        {
            // This changes the variable for the current process only. It affects hosting only if
            // it runs before the host reads its environment.
            Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "Production");
            Console.WriteLine($"[Startup] Running from installed location, setting ASPNETCORE_ENVIRONMENT=Production");
        }
    }

    /// <summary>
    /// Validates that the resolved database path is in the expected location.
    /// </summary>
    /// <returns>True if path is valid, false if there's a problem</returns>
    public static bool ValidateDatabasePath(string resolvedDbPath)
    {
        // As in IsDbPathValid, only the exact value "Production" turns the check on.
        var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");

        // Only validate in production mode
        if (environment != "Production")
            return true;

        // Only the folder is compared here, so any file name directly inside %LOCALAPPDATA%\Flex
        // passes. IsDbPathValid instead requires FlexDB.db exactly.
        var expectedDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Flex");

        var dbDir = Path.GetDirectoryName(Path.GetFullPath(resolvedDbPath)) ?? "";
        var normalizedDbDir = dbDir.TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant();
        var normalizedExpectedDir = expectedDir.TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant();

        if (normalizedDbDir != normalizedExpectedDir)
        {
            Console.WriteLine($"[CRITICAL] Database path validation failed!");
            Console.WriteLine($"  Expected directory: {expectedDir}");
            Console.WriteLine($"  Actual path: {resolvedDbPath}");
            Console.WriteLine($"  This may indicate the app was launched incorrectly after an update.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Determines if the application should refuse to create a database file.
    /// </summary>
    public static bool ShouldBlockDatabaseCreation(string resolvedDbPath)
    {
        // If the database already exists, no need to block
        if (File.Exists(resolvedDbPath))
            return false;

        // Check if this is a dangerous path
        return !ValidateDatabasePath(resolvedDbPath);
    }
}
