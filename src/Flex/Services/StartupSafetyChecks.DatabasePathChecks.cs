/*
 * Decides at startup whether the process runs as Production and, in that mode, guards where the
 * database may live. EnsureProductionEnvironment sets ASPNETCORE_ENVIRONMENT to Production only
 * when the variable is unset and the executable sits in LocalApplicationData\Programs\Flex. The
 * two path checks read that variable, so it must run before them for an installed copy to be
 * validated at all. ShouldBlockDatabaseCreation builds on ValidateDatabasePath and only ever
 * blocks a file that does not yet exist.
 */
namespace Flex.Services;

public static class StartupSafetyChecks
{
    public static void EnsureProductionEnvironment()
    {
        var currentEnv = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");

        // Any explicit value, including Development, is left untouched.
        if (!string.IsNullOrEmpty(currentEnv))
        {
            return;
        }

        var processPath = Environment.ProcessPath;
        // Falls back to AppContext.BaseDirectory when ProcessPath is null, and to an empty string
        // if no directory can be taken.
        var baseDirectory = Path.GetDirectoryName(processPath ?? AppContext.BaseDirectory) ?? "";

        var installedPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "Flex");

        // Both sides are made absolute, stripped of a trailing separator and lowercased, so case
        // or a trailing slash does not prevent a match.
        var normalizedBase = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant();
        var normalizedInstalled = Path.GetFullPath(installedPath).TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant();

        if (normalizedBase == normalizedInstalled)
        {
            Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "Production");
            Console.WriteLine("[Startup] Running from installed location, setting ASPNETCORE_ENVIRONMENT=Production");
        }
    }

    public static bool ValidateDatabasePath(string resolvedDbPath)
    {
        var envMode = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");

        // Any value other than exactly Production, including null or a different casing, passes.
        if (envMode != "Production")
        {
            return true;
        }

        var appDataFlex = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Flex");

        // Only the containing directory is compared, so any file name directly inside
        // LocalApplicationData\Flex passes, while a subfolder of it fails.
        var dbDir = (Path.GetDirectoryName(Path.GetFullPath(resolvedDbPath)) ?? "")
            .TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant();
        var expectedDir = appDataFlex.TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant();

        if (dbDir != expectedDir)
        {
            Console.WriteLine($"[CRITICAL] Database path validation failed!");
            Console.WriteLine($"  Expected directory: {appDataFlex}");
            Console.WriteLine($"  Actual path: {resolvedDbPath}");
            Console.WriteLine($"  This may indicate the app was launched incorrectly after an update.");
            return false;
        }

        return true;
    }

    public static bool ShouldBlockDatabaseCreation(string resolvedDbPath)
    {
        // An existing file is never blocked, even at an unexpected path; only creating a new
        // database outside the expected folder in Production is refused.
        if (File.Exists(resolvedDbPath))
        {
            return false;
        }

        return !ValidateDatabasePath(resolvedDbPath);
    }
}
