using Microsoft.Extensions.Configuration;

namespace Flex.Services;

/// <summary>
/// Configuration for the design-time (dotnet ef) factories: appsettings.json, then
/// appsettings.Local.json, then environment variables, from the working directory.
/// </summary>
public static class DesignTimeProvider
{
    public static IConfiguration LoadConfiguration() =>
        new ConfigurationBuilder()
            .SetBasePath(Directory.GetCurrentDirectory())
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile("appsettings.Local.json", optional: true)
            .AddEnvironmentVariables()
            .Build();

    /// <summary>
    /// Postgres is selected when a RemoteConnection string is configured; otherwise the SQLite
    /// DefaultConnection is used.
    /// </summary>
    public static bool UsePostgres(IConfiguration configuration) =>
        !string.IsNullOrEmpty(configuration.GetConnectionString("RemoteConnection"));
}
