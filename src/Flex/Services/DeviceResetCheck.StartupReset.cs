using System.Net.Http.Headers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// SERVER-DIRECTED DEVICE RESET, run by the hosts at startup.
///
/// Checks TWO signals, sticky first:
///   1. Local revocation flag (device_revoked.flag) — written by DeviceRegistrationService
///      /RefreshTokenAsync on a known-revoked 401. No network needed, and revocation is
///      sticky — once set, we ALWAYS reset regardless of whether the server is reachable.
///   2. GET /api/sync/reset-directive — asks the server if it has queued a reset for this
///      device, using the stored API token.
///
/// On a reset the local database and sync state files are moved to an archive folder and
/// the registration is cleared.
///
/// NEVER throws and never blocks startup on a failure — if the server is unreachable or
/// answers with an error, startup continues as before.
/// </summary>
public static class DeviceResetCheck
{
    public static async Task RunAsync(IServiceProvider services, IConfiguration configuration)
    {
        var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger("DeviceResetCheck");
        try
        {
            var regService = services.GetRequiredService<IDeviceRegistrationService>();
            var info = regService.GetRegistrationInfo();
            // If GetRegistrationInfo could not decrypt the file, there is no token here and only
            // the flag can trigger a reset.
            var hasLocalToken = info is not null && !string.IsNullOrEmpty(info.ApiToken);

            // The device-revoked flag is consumed below after a reset.
            var localRevocation = DeviceRevocationFlag.Exists(regService.RegistrationFilePath);

            // When the flag is set, the network check is skipped entirely.
            if (!localRevocation && !hasLocalToken)
                return; // unregistered device — nothing to reset

            if (localRevocation)
            {
                logger.LogWarning("This device was revoked on the sync server — archiving local data for a clean slate");
            }
            else
            {
                var baseUrl = SyncEndpoint.BaseUrl;
                // This HttpClient is built directly rather than from the factory, with an 8s
                // timeout so startup is not held up long.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                // info is non-null here: with no flag, reaching this line needs hasLocalToken,
                // which checks for null.
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", info!.ApiToken);
                using var response = await http.GetAsync($"{baseUrl}/api/sync/reset-directive");
                if (!response.IsSuccessStatusCode)
                    return; // old/unreachable server — keep going as before
                using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                // GetBoolean throws if resetRequested is not a JSON boolean; the outer catch then
                // skips the reset.
                if (!doc.RootElement.TryGetProperty("resetRequested", out var reqEl) || !reqEl.GetBoolean())
                    return; // normal startup
                logger.LogWarning("Server directed a device reset — archiving local data for a clean slate");
            }

            var hostEnv = services.GetRequiredService<IHostEnvironment>();
            // Resolve the database path against the content root, not the current directory.
            var raw = Environment.ExpandEnvironmentVariables(configuration.GetConnectionString("DefaultConnection") ?? "")
                .Replace("Data Source=", "");
            var dbPath = Path.IsPathRooted(raw) ? raw : Path.Combine(hostEnv.ContentRootPath, raw);
            // The archive name uses local time to the second, so two resets within the same second
            // share a folder, and File.Move would throw on a name already there.
            var archive = Path.Combine(Path.GetDirectoryName(dbPath)!, $"PreResetArchive_{DateTime.Now:yyyyMMdd_HHmmss}");
            Directory.CreateDirectory(archive);

            // The -wal and -shm files are moved along with the database so a later open does not
            // replay a stale journal.
            var files = new[]
            {
                dbPath, dbPath + "-wal", dbPath + "-shm",
                Path.Combine(hostEnv.ContentRootPath, "org_sync_status.json"),
                Path.Combine(hostEnv.ContentRootPath, "sync_catchup_pending.json"),
                Path.Combine(hostEnv.ContentRootPath, "device_registration.json")
            };
            // Files are moved one at a time. A failure partway through leaves some moved and some
            // not, and skips the clear and flag delete below, so the next start tries again.
            foreach (var f in files)
                if (File.Exists(f))
                    File.Move(f, Path.Combine(archive, Path.GetFileName(f)));

            // ClearRegistration runs after device_registration.json has been moved away, so it
            // mostly drops the static cache.
            regService.ClearRegistration();
            // The flag is deleted last; any earlier failure leaves it in place so the reset is
            // retried on the next start.
            DeviceRevocationFlag.Delete(regService.RegistrationFilePath);

            logger.LogWarning(
                "Device reset complete — local data archived to {ArchiveDir}; continuing startup as a fresh install",
                archive);
        }
        catch (Exception ex)
        {
            // Never block startup. The device continues with its (now-cleared or unchanged)
            // local state.
            logger.LogWarning(ex, "Device reset check failed — continuing normal startup");
        }
    }
}
