/*
 * Sync helpers and endpoints for the account controller. The private helpers call a remote sync
 * API whose base address comes from SyncEndpoint.BaseUrl, usually authenticated with the device
 * token from _deviceRegistrationService. They adopt the remote organization SyncId, push password
 * changes, mirror role memberships, check device verification, authenticate against the remote
 * server, and keep offline tokens in LocalAuthTokens. Most helpers log failures and return null,
 * false or a failed result instead of throwing. The public actions sign users out and expose sync
 * triggering, status and SignalR details as JSON. The sync paths check device registration first,
 * then remote availability, and only then call SyncAsync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Flex.Models;
using Flex.ViewModels;
using Flex.Data;
using Flex.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;


namespace Flex.Controllers
{
    public partial class AccountController : Controller
    {
        /// <summary>
        /// Adopt an organization's SyncId from a remote validation result.
        /// Called after successful remote authentication to ensure local user has correct org SyncId.
        /// </summary>
        private async Task AdoptOrganizationSyncIdFromRemoteAsync(ApplicationUser user, RemoteAuthResult? remoteAuthResult = null)
        {
            // The login response is the first source. When remoteAuthResult is null, the ?. gives
            // null and the method falls through to the dedicated endpoint.
            var orgSyncId = remoteAuthResult?.OrganizationSyncId;

            // If not in login response, query dedicated endpoint
            if (!orgSyncId.HasValue)
            {
                // This extra round trip happens only when the login response carried no SyncId.
                // The helper returns null on any failure, so a failed lookup just ends in the
                // warning below.
                orgSyncId = await GetUserOrgSyncIdFromRemoteAsync(user.Email!);
            }

            // Neither source produced an id, so the local organization is left untouched.
            if (!orgSyncId.HasValue)
            {
                _logger.LogWarning("No OrganizationSyncId returned for user {Email}", user.Email);
                return;
            }

            // Check if local user's org has different SyncId
            var localOrg = await _context.Organizations.FirstOrDefaultAsync(o => o.Id == user.OrganizationId);
            // The row is written only when the organization exists locally and its SyncId differs.
            // A missing organization row is silently ignored, and an equal id skips
            // SaveChangesAsync.
            if (localOrg != null && localOrg.SyncId != orgSyncId.Value)
            {
                _logger.LogInformation("Adopting SyncId from remote: {OldSyncId} -> {NewSyncId}", localOrg.SyncId, orgSyncId.Value);
                // The tracked entity is modified in place, and the following SaveChangesAsync
                // persists the new SyncId.
                localOrg.SyncId = orgSyncId.Value;
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Gets user's organization SyncId from remote server by email.
        /// </summary>
        private async Task<Guid?> GetUserOrgSyncIdFromRemoteAsync(string email)
        {
            // Every failure returns null: missing base URL, unregistered device, non-success
            // status, malformed JSON or any exception. Callers can only tell "no id" apart from
            // "an id".
            try
            {
                var syncApiBaseUrl = SyncEndpoint.BaseUrl;
                if (string.IsNullOrEmpty(syncApiBaseUrl))
                {
                    _logger.LogWarning("Sync:ApiBaseUrl not configured - cannot get user org SyncId");
                    return null;
                }

                var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();
                if (registrationInfo == null)
                {
                    _logger.LogWarning("Device not registered - cannot get user org SyncId");
                    return null;
                }

                // IHttpClientFactory hands out a new HttpClient instance on each call. Setting
                // DefaultRequestHeaders here therefore affects only this request's client.
                var client = _httpClientFactory.CreateClient("SyncApi");
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer", registrationInfo.ApiToken);

                // Encoding keeps special characters intact in the query string. For example, '+'
                // in "a+b@x" becomes %2B rather than being read as a space.
                var encodedEmail = System.Net.WebUtility.UrlEncode(email);

                var response = await client.GetAsync($"{syncApiBaseUrl}/api/sync/user-org-info?email={encodedEmail}");
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Failed to get user org info from remote: {StatusCode}", response.StatusCode);
                    return null;
                }

                var content = await response.Content.ReadAsStringAsync();
                // Case-insensitive matching binds organizationSyncId as well as
                // OrganizationSyncId. A JSON body of null leaves result null, and the ?. then
                // returns null.
                var result = System.Text.Json.JsonSerializer.Deserialize<UserOrgInfoResponse>(content,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                return result?.OrganizationSyncId;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting user org SyncId from remote for {Email}", email);
                return null;
            }
        }

        /// <summary>
        /// Sync local password change to remote server.
        /// </summary>
        private async Task<bool> SyncPasswordToRemoteAsync(string email, string currentPassword, string newPassword)
        {
            // Returns true only when the remote endpoint answers with a success status.
            // Configuration gaps, an unregistered device, error statuses and exceptions all return
            // false.
            try
            {
                var syncApiBaseUrl = SyncEndpoint.BaseUrl;
                if (string.IsNullOrEmpty(syncApiBaseUrl))
                {
                    _logger.LogWarning("Sync:ApiBaseUrl not configured - cannot sync password");
                    return false;
                }

                var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();
                if (registrationInfo == null)
                {
                    _logger.LogWarning("Device not registered - cannot sync password");
                    return false;
                }

                var client = _httpClientFactory.CreateClient("SyncApi");
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer", registrationInfo.ApiToken);

                // No naming policy is set, so the JSON property names are exactly these lowercase
                // names: email, currentPassword and newPassword.
                var changeRequest = new
                {
                    email = email,
                    currentPassword = currentPassword,
                    newPassword = newPassword
                };

                var json = System.Text.Json.JsonSerializer.Serialize(changeRequest);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                var response = await client.PostAsync($"{syncApiBaseUrl}/api/auth/change-password", content);
                if (!response.IsSuccessStatusCode)
                {
                    // The error body is read only so it can be logged alongside the status code.
                    var error = await response.Content.ReadAsStringAsync();
                    _logger.LogWarning("Failed to sync password to remote: {StatusCode} - {Error}", response.StatusCode, error);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error syncing password to remote for {Email}", email);
                return false;
            }
        }

        /// <summary>
        /// Assigns AspNetRole memberships from remote user data to the local user.
        /// </summary>
        private async Task AssignRolesFromRemoteAsync(ApplicationUser user, List<string> remoteRoles)
        {
            // An empty remote list is a no-op. Local roles are kept rather than stripped to
            // nothing.
            if (!remoteRoles.Any()) return;

            var currentRoles = await _userManager.GetRolesAsync(user);

            // Check if roles need updating
            var rolesMatch = currentRoles.Count == remoteRoles.Count &&
                             currentRoles.All(r => remoteRoles.Contains(r));

            // On any mismatch the memberships are replaced, not merged. All current roles are
            // removed, then each remote role is added.
            if (!rolesMatch)
            {
                // Remove existing roles
                if (currentRoles.Any())
                {
                    await _userManager.RemoveFromRolesAsync(user, currentRoles);
                }

                // Ensure roles exist and add them
                foreach (var roleName in remoteRoles)
                {
                    // A remote role unknown locally is created first, so that AddToRoleAsync has a
                    // role record to attach the user to.
                    var roleExists = await _roleManager.RoleExistsAsync(roleName);
                    if (!roleExists)
                    {
                        await _roleManager.CreateAsync(new IdentityRole(roleName));
                    }

                    await _userManager.AddToRoleAsync(user, roleName);
                }

                _logger.LogInformation("Updated roles for {Email}: {OldRoles} -> {NewRoles}",
                    user.Email, string.Join(",", currentRoles), string.Join(",", remoteRoles));
            }
        }

        /// <summary>
        /// Checks if the current device is verified for a user.
        /// </summary>
        private async Task<DeviceVerificationResult> CheckDeviceVerificationAsync(string email)
        {
            // The result separates NetworkError=true (non-success status or HttpRequestException)
            // from a plain unverified result. The plain result covers an unregistered device, a
            // bad DeviceId, no base URL, a null body or any other exception.
            try
            {
                var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();
                if (registrationInfo == null || string.IsNullOrEmpty(registrationInfo.DeviceId))
                {
                    _logger.LogWarning("Cannot check device verification - device not registered");
                    return new DeviceVerificationResult { Verified = false };
                }

                // The stored DeviceId must parse as a Guid because it is sent as a Guid in the
                // request body.
                if (!Guid.TryParse(registrationInfo.DeviceId, out var deviceGuid))
                {
                    _logger.LogWarning("Cannot check device verification - invalid DeviceId format");
                    return new DeviceVerificationResult { Verified = false };
                }

                var syncApiBaseUrl = SyncEndpoint.BaseUrl;
                if (string.IsNullOrEmpty(syncApiBaseUrl))
                {
                    return new DeviceVerificationResult { Verified = false };
                }

                // A fresh HttpClient is created and disposed per call. Settings configured for the
                // named "SyncApi" client are not applied here.
                using var client = new HttpClient();
                // Device token in header - device must be registered to check verification
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer", registrationInfo.ApiToken);

                var requestBody = new
                {
                    email = email,
                    deviceId = deviceGuid
                };

                var json = System.Text.Json.JsonSerializer.Serialize(requestBody);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                var response = await client.PostAsync($"{syncApiBaseUrl}/api/auth/check-device-verification", content);

                // A non-success status is reported as a network error, the same as a transport
                // failure.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Device verification check failed: {StatusCode}", response.StatusCode);
                    return new DeviceVerificationResult { Verified = false, NetworkError = true };
                }

                var responseJson = await response.Content.ReadAsStringAsync();
                var result = System.Text.Json.JsonSerializer.Deserialize<DeviceVerificationResult>(responseJson,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // A body that deserializes to null counts as unverified.
                return result ?? new DeviceVerificationResult { Verified = false };
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, "Network error checking device verification for {Email}", email);
                return new DeviceVerificationResult { Verified = false, NetworkError = true };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking device verification for {Email}", email);
                return new DeviceVerificationResult { Verified = false };
            }
        }

        /// <summary>
        /// Calls the remote sync API to authenticate with device verification support.
        /// </summary>
        private async Task<RemoteAuthResult> TryRemoteAuthenticationWithDeviceAsync(string email, string password)
        {
            try
            {
                // Unlike the verification check, this method does not require registration.
                // deviceGuid stays null when the device is unregistered or its DeviceId is not a
                // Guid, and the call still proceeds.
                var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();
                Guid? deviceGuid = null;
                if (registrationInfo != null && !string.IsNullOrEmpty(registrationInfo.DeviceId))
                {
                    if (Guid.TryParse(registrationInfo.DeviceId, out var parsed))
                    {
                        deviceGuid = parsed;
                    }
                }

                var syncApiUrl = SyncEndpoint.BaseUrl;
                if (string.IsNullOrEmpty(syncApiUrl))
                {
                    return new RemoteAuthResult { Success = false };
                }

                // No Authorization header is set here; the credentials travel in the body instead.
                using var client = new HttpClient();

                // Body-based device info (no prior registration needed for first login)
                var requestBody = new
                {
                    email,
                    password,
                    deviceId = deviceGuid
                };

                var json = System.Text.Json.JsonSerializer.Serialize(requestBody);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                var response = await client.PostAsync($"{syncApiUrl}/api/auth/validate-with-device", content);

                // Any non-success status collapses to Success=false with no detail beyond the
                // logged status code.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Remote auth with device failed: {StatusCode}", response.StatusCode);
                    return new RemoteAuthResult { Success = false };
                }

                var responseJson = await response.Content.ReadAsStringAsync();
                var result = System.Text.Json.JsonSerializer.Deserialize<RemoteAuthResult>(responseJson,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                return result ?? new RemoteAuthResult { Success = false };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during remote auth with device for {Email}", email);
                return new RemoteAuthResult { Success = false };
            }
        }

        /// <summary>
        /// Stores the offline token for a user after successful remote authentication.
        /// </summary>
        private async Task StoreOfflineTokenAsync(string email, Guid userSyncId, string token, DateTime expiresAt)
        {
            // Upsert keyed by email: an existing row is refreshed, otherwise a new one is added.
            // If several rows match, FirstOrDefault picks one and only that row is updated.
            try
            {
                // Check for existing token and update or create new
                var existingToken = await _context.LocalAuthTokens
                    .FirstOrDefaultAsync(t => t.UserEmail.ToLower() == email.ToLower());

                if (existingToken != null)
                {
                    existingToken.UserSyncId = userSyncId;
                    existingToken.Token = token;
                    // IssuedAt is reset to the current UTC time on every refresh. ExpiresAt is
                    // stored as given, and GetOfflineTokenAsync compares it against
                    // DateTime.UtcNow, so callers should pass UTC.
                    existingToken.IssuedAt = DateTime.UtcNow;
                    existingToken.ExpiresAt = expiresAt;
                }
                else
                {
                    _context.LocalAuthTokens.Add(new LocalAuthToken
                    {
                        UserEmail = email,
                        UserSyncId = userSyncId,
                        Token = token,
                        IssuedAt = DateTime.UtcNow,
                        ExpiresAt = expiresAt
                    });
                }

                await _context.SaveChangesAsync();
                _logger.LogInformation("Stored offline token for {Email}, expires {ExpiresAt}", email, expiresAt);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, and the caller receives no signal that the
                // token was not stored.
                _logger.LogError(ex, "Error storing offline token for {Email}", email);
            }
        }

        /// <summary>
        /// Gets a valid offline token for a user if one exists.
        /// </summary>
        private async Task<LocalAuthToken?> GetOfflineTokenAsync(string email)
        {
            // Returns null when no row exists or the token has expired. The strict > treats a
            // token whose ExpiresAt equals the current time as expired. Exceptions are not caught
            // here.
            var token = await _context.LocalAuthTokens
                .FirstOrDefaultAsync(t => t.UserEmail.ToLower() == email.ToLower() && t.ExpiresAt > DateTime.UtcNow);

            return token;
        }

        /// <summary>
        /// Checks if the remote sync server is available.
        /// </summary>
        private async Task<bool> IsNetworkAvailableAsync()
        {
            // Reachability probe using GET on a path that the verification helper POSTs to. Any
            // HTTP response, even an error status, counts as reachable. Only a thrown exception,
            // such as a failed connection or timeout, returns false.
            try
            {
                var syncApiSyncUrl = SyncEndpoint.BaseUrl;
                if (string.IsNullOrEmpty(syncApiSyncUrl))
                {
                    return false;
                }

                using var client = new HttpClient();
                // The probe is capped at 5 seconds. On timeout the client throws, and the catch
                // turns that into false.
                client.Timeout = TimeSpan.FromSeconds(5);

                var response = await client.GetAsync($"{syncApiSyncUrl}/api/auth/check-device-verification");
                return true; // Any response means connectivity works
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// POST sign-out protected by the antiforgery token, which returns to the Home index.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize]
        public async Task<IActionResult> Logout()
        {
            await _signInManager.SignOutAsync();
            return RedirectToAction(nameof(HomeController.Index), "Home");
        }

        /// <summary>
        /// GET variant on the fixed Account/Logout route, reachable from a plain link, which
        /// redirects to the Login action after sign-out.
        /// </summary>
        [HttpGet]
        [Route("Account/Logout")]
        [Authorize]
        public async Task<IActionResult> LogoutRedirect()
        {
            await _signInManager.SignOutAsync();
            return RedirectToAction("Login");
        }

        /// <summary>
        /// Triggers an immediate sync operation.
        /// </summary>
        [HttpPost]
        [Authorize]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> TriggerSync(bool immediate = false)
        {
            // A missing user yields a JSON failure rather than a challenge, so the client always
            // receives a JSON body.
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Json(new { success = false, message = "User not found" });
            }

            // Check if syncing is enabled in configuration
            var syncEnabled = _configuration.GetValue<bool>("Sync:Enabled");
            if (!syncEnabled)
            {
                // A disabled sync is reported as success with skipped=true, not as an error.
                return Json(new { success = true, message = "Sync disabled", skipped = true });
            }

            // SystemAdmin doesn't sync
            var isSystemAdmin = await _userManager.IsInRoleAsync(user, "SystemAdmin");
            if (isSystemAdmin)
            {
                return Json(new { success = true, message = "Sync disabled for SystemAdmin", skipped = true });
            }

            try
            {
                // Check if device is registered
                if (!_deviceRegistrationService.IsDeviceRegistered())
                {
                    // An unregistered device returns success=false, skipped=true, whereas being
                    // offline below returns success=true, skipped=true.
                    return Json(new { success = false, message = "Device not registered", skipped = true });
                }

                // Check if remote server is available
                var isRemoteAvailable = await _syncService.IsRemoteAvailableAsync();
                if (!isRemoteAvailable)
                {
                    return Json(new { success = true, message = "Offline - sync skipped", skipped = true });
                }

                // Perform sync
                var result = await _syncService.SyncAsync(user.OrganizationId, user.Id, forceSync: immediate);

                return Json(new
                {
                    success = result.Success,
                    message = result.Success ? "Sync completed" : string.Join("; ", result.Errors),
                    entitiesPushed = result.EntitiesPushed,
                    entitiesPulled = result.EntitiesPulled,
                    conflictsDetected = result.ConflictsDetected,
                    errors = result.Errors,
                    durationMs = result.Duration.TotalMilliseconds,
                    failedEntities = result.FailedEntities.Select(f => new { syncId = f.SyncId, entityType = f.EntityType, error = f.Error }).ToList()
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during manual sync trigger for user {UserId}", user.Id);
                // The exception message is returned to the client inside the JSON response.
                return Json(new { success = false, message = $"Sync failed: {ex.Message}" });
            }
        }

        /// <summary>
        /// Gets live sync progress for the organization.
        /// Returns current phase, batch count, and entities applied during a live sync.
        /// </summary>
        [HttpGet]
        [Authorize]
        public async Task<IActionResult> SyncStatus()
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Json(new { success = false, message = "User not found" });
            }

            try
            {
                // Check in-memory progress first
                var progress = SyncService.GetSyncProgress(user.OrganizationId);
                if (progress != null)
                {
                    return Json(new
                    {
                        success = true,
                        syncing = true,
                        phase = progress.Phase,
                        batch = progress.Batch,
                        entitiesApplied = progress.EntitiesApplied,
                        startedUtc = progress.StartedUtc.ToString("o")
                    });
                }

                // Check if device is registered
                var isRegistered = _deviceRegistrationService.IsDeviceRegistered();
                // && short-circuits, so the remote server is probed only for a registered device.
                // An unregistered device reports false without any network call.
                var isRemoteAvailable = isRegistered && await _syncService.IsRemoteAvailableAsync();

                // Get sync state from database
                var syncStatus = await _syncService.GetSyncStatusAsync(user.OrganizationId);

                return Json(new
                {
                    success = true,
                    syncing = false,
                    isRegistered = isRegistered,
                    isRemoteAvailable = isRemoteAvailable,
                    pendingPushCount = syncStatus.PendingPushCount,
                    lastSyncUtc = syncStatus.LastSyncUtc?.ToString("o"),
                    lastError = syncStatus.LastSyncError
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting sync status for user {UserId}", user.Id);
                return Json(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Gets SignalR connection info for browser-based change notifications.
        /// </summary>
        [HttpGet]
        [Authorize]
        public async Task<IActionResult> GetSignalRInfo()
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Json(new { success = false, message = "User not found" });
            }

            try
            {
                // The device token is required here because it is handed to the browser for the
                // hub connection.
                var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();
                if (registrationInfo == null)
                {
                    return Json(new { success = false, message = "Device not registered" });
                }

                var syncApiSignalRUrl = SyncEndpoint.BaseUrl;
                if (string.IsNullOrEmpty(syncApiSignalRUrl))
                {
                    return Json(new { success = false, message = "Sync API not configured" });
                }

                return Json(new
                {
                    success = true,
                    hubUrl = syncApiSignalRUrl.TrimEnd('/') + "/hubs/sync",
                    token = registrationInfo.ApiToken,
                    organizationId = user.OrganizationId,
                    userEmail = user.Email
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting SignalR info for user {UserId}", user.Id);
                return Json(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Triggers a sync operation in the background without waiting for completion.
        /// </summary>
        private async Task TriggerSyncInBackgroundAsync(int organizationId, string userId)
        {
            try
            {
                // Create a scoped service for background sync to avoid disposed context issues
                using var scope = _serviceScopeFactory.CreateScope();
                var syncService = scope.ServiceProvider.GetRequiredService<ISyncService>();
                var deviceRegistrationService = scope.ServiceProvider.GetRequiredService<IDeviceRegistrationService>();

                if (!deviceRegistrationService.IsDeviceRegistered())
                {
                    _logger.LogWarning("Cannot sync - device not registered");
                    return;
                }

                // Check if remote server is available before attempting sync
                var isRemoteAvailable = await syncService.IsRemoteAvailableAsync();
                if (!isRemoteAvailable)
                {
                    _logger.LogInformation("Sync skipped - remote server not available (offline mode)");
                    return;
                }

                // Background runs never force a sync, unlike TriggerSync, which forwards its
                // immediate flag.
                var result = await syncService.SyncAsync(organizationId, userId, forceSync: false);

                if (result.Success)
                {
                    _logger.LogInformation("Background sync completed for org {OrgId}: pushed {Pushed}, pulled {Pulled}",
                        organizationId, result.EntitiesPushed, result.EntitiesPulled);
                }
                else
                {
                    _logger.LogWarning("Background sync failed for org {OrgId}: {Errors}",
                        organizationId, string.Join(", ", result.Errors));
                }
            }
            catch (Exception ex)
            {
                // All exceptions are logged here, so nothing propagates out of the background
                // call.
                _logger.LogError(ex, "Error during background sync for org {OrgId}", organizationId);
            }
        }
    }
}
