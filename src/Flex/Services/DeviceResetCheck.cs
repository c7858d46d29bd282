using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// "Reset this device" — executed during startup, before the app uses its
    /// database. Afterwards startup continues as a fresh install.
    ///
    /// Trigger:
    ///   1. Server directive — <c>GET /api/sync/reset-directive</c> with this
    ///      device's token; <c>resetRequested == true</c> ⇒ reset.
    ///   2. Local revoke marker — the "device_revoked" marker the sync clients
    ///      left next to device_registration.json triggers the reset without
    ///      asking the server, so the device archives and re-enrols instead of
    ///      looping on a dead token.
    ///
    /// A missing/offline/non-200 response must NEVER block normal boot, so
    /// every failure path just logs and returns.
    ///
    /// Hardware-id pinning: on a server directive,
    /// RememberHardwareIdForReset() is called BEFORE the registration file is
    /// cleared, so the fresh enrolment after the reset keeps this device's
    /// hardware id.
    /// </summary>
    public static class DeviceResetCheck
    {
        /// <summary>
        /// Never throws: every failure, including a timeout, unreadable JSON or an IO error while
        /// archiving, is caught below and only logged, so boot always continues. A reset runs only
        /// for the local marker or a success reply with resetRequested true.
        /// </summary>
        public static async Task RunAsync(IServiceProvider services, IConfiguration configuration)
        {
            var log = services.GetRequiredService<ILoggerFactory>().CreateLogger("DeviceResetCheck");
            try
            {
                var regService = services.GetRequiredService<IDeviceRegistrationService>();

                var reg = regService.GetRegistrationInfo();
                // The marker is checked before the token, so a revoked device resets even when its
                // registration or token is already gone.
                bool revokedLocally = DeviceRevocationFlag.Exists(regService.RegistrationFilePath);

                // This device has never been registered and was never revoked —
                // nothing to reset, and there is no token to ask the server with.
                if (!revokedLocally && (reg == null || string.IsNullOrEmpty(reg.ApiToken)))
                    return;

                bool resetRequested;
                if (revokedLocally)
                {
                    log.LogWarning("This device was revoked on the sync server — archiving local data for a clean slate");
                    resetRequested = true;
                }
                else
                {
                    string baseUrl = SyncEndpoint.BaseUrl;
                    // The 8-second timeout caps how long an unreachable server can delay boot; the
                    // timeout surfaces as an exception and ends in the catch below.
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                    http.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", reg!.ApiToken);

                    using var response = await http.GetAsync($"{baseUrl}/api/sync/reset-directive");
                    if (!response.IsSuccessStatusCode)
                        return; // 401 etc. — treated as "no reset, keep going"

                    using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                    // A missing property means no reset. A value that is not a JSON boolean makes
                    // GetBoolean throw, which also means no reset.
                    resetRequested = doc.RootElement.TryGetProperty("resetRequested", out var flag)
                                     && flag.GetBoolean();
                    if (!resetRequested) return;

                    log.LogWarning("Server directed a device reset — archiving local data for a clean slate");

                    // Pin the hardware id BEFORE the registration file is
                    // cleared below.
                    regService.RememberHardwareIdForReset();
                }

                var env = services.GetRequiredService<IHostEnvironment>();
                string archiveDir = await ArchiveAndClearAsync(services, configuration, env, regService, log);
                log.LogWarning("Device reset complete — local data archived to {ArchiveDir}; continuing startup as a fresh install", archiveDir);
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Device reset check failed — continuing normal startup");
            }
        }

        /// <summary>
        /// Moves the SQLite database (+ WAL files) and the local sync sidecars
        /// into a timestamped PreResetArchive_* folder next to the database,
        /// then clears the registration record and the revoke marker.
        /// Returns the archive folder.
        /// </summary>
        private static Task<string> ArchiveAndClearAsync(IServiceProvider services,
            IConfiguration configuration, IHostEnvironment env,
            IDeviceRegistrationService regService, ILogger log)
        {
            // Example: "Data Source=app.db" becomes "app.db", which is then resolved against the
            // content root. A connection string with other keys would keep them in the path.
            string dataSource = Environment.ExpandEnvironmentVariables(
                configuration.GetConnectionString("DefaultConnection") ?? "").Replace("Data Source=", "");
            if (!System.IO.Path.IsPathRooted(dataSource))
                dataSource = System.IO.Path.Combine(env.ContentRootPath, dataSource);

            string archiveDir = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(dataSource)!,
                $"PreResetArchive_{DateTime.Now:yyyyMMdd_HHmmss}");
            System.IO.Directory.CreateDirectory(archiveDir);

            // The database files with their -wal/-shm companions, then the
            // local sync sidecars and the registration record.
            foreach (var f in new[] {
                dataSource,
                dataSource + "-wal",
                dataSource + "-shm",
                System.IO.Path.Combine(env.ContentRootPath, "org_sync_status.json"),
                System.IO.Path.Combine(env.ContentRootPath, "sync_catchup_pending.json"),
                System.IO.Path.Combine(env.ContentRootPath, "device_registration.json")
            })
            {
                // Files are moved, not copied, so the original paths are empty and the next start
                // sees a fresh install. Absent files are skipped. The -wal file goes with the
                // database so writes not yet checkpointed into the main file stay with the
                // archived copy.
                if (System.IO.File.Exists(f))
                    System.IO.File.Move(f, System.IO.Path.Combine(archiveDir, System.IO.Path.GetFileName(f)));
            }

            regService.ClearRegistration();
            // The marker is removed last. If anything above throws, it survives and the reset is
            // attempted again on the next start.
            DeviceRevocationFlag.Delete(regService.RegistrationFilePath);
            // All the work is synchronous; the result is wrapped only to fit the Task signature.
            return Task.FromResult(archiveDir);
        }
    }
}
