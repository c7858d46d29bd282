/*
 * Forwards account traffic to a central sync server and mirrors what it returns into the local
 * Identity store: access requests, credential checks, an admin token kept in session, and
 * organization pulls. Every outgoing call builds its URL from SyncEndpoint.BaseUrl and uses the
 * named "SyncApi" client from _httpClientFactory. The admin and pull calls add the device
 * registration's ApiToken as a bearer header. TryRemoteAuthenticationAsync produces a
 * RemoteAuthResult. CreateOrUpdateLocalUserFromRemoteAsync turns that result into a local
 * organization and ApplicationUser, then hands the remote roles to AssignRolesFromRemoteAsync.
 * Organizations are always saved before job statuses are initialised for them or a user points at
 * them.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Models;
using Flex.ViewModels;
using Flex.Data;
using Flex.Services;

namespace Flex.Controllers;

/// <summary>
/// Controller for account-related actions including access requests.
/// </summary>
public partial class AccountController : Controller
{
    /// <summary>
    /// Submit an access request for a new user account.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [AllowAnonymous]
    public async Task<IActionResult> RequestAccess(RequestAccessViewModel model)
    {
        // An invalid form is redisplayed with its validation messages, and no request goes to the
        // server.
        if (!ModelState.IsValid)
        {
            return View(model);
        }

        // Access requests are proxied to the central server, so they only work when
        // sync is enabled and a server address is known.
        var apiBaseUrl = Flex.Services.SyncEndpoint.BaseUrl;
        // GetValue<bool> yields false when "Sync:Enabled" is missing, so an absent setting
        // disables access requests just as an explicit false or an empty base URL does.
        if (!_configuration.GetValue<bool>("Sync:Enabled") || string.IsNullOrEmpty(apiBaseUrl))
        {
            // The empty key makes this a model-level error rather than one tied to a single field.
            ModelState.AddModelError(string.Empty,
                "Account requests are not available on this installation. Please contact your administrator directly.");
            return View(model);
        }

        try
        {
            // The hardware identity goes out with the form data, so the server receives the
            // machine name and hardware id of the device the request came from.
            var client = _httpClientFactory.CreateClient("SyncApi");
            var hardware = _deviceRegistrationService.GetHardwareIdentity();
            // The 15-second token covers both the POST and the later read of an error body. When
            // it expires, an OperationCanceledException is thrown and handled by the timeout
            // branch below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var response = await client.PostAsJsonAsync(
                apiBaseUrl + "/api/auth/request-access",
                new
                {
                    firstName = model.FirstName,
                    lastName = model.LastName,
                    email = model.Email,
                    organizationName = model.OrganizationName,
                    message = model.Message,
                    deviceName = hardware.MachineName,
                    hardwareId = hardware.HardwareId
                },
                cts.Token);

            // A 404 or 405 here means the central server is reachable but doesn't expose an
            // access-request endpoint (e.g. an older deployment) — fall back cleanly.
            if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.MethodNotAllowed)
            {
                // Only 404 and 405 get this message; every other failing status falls through to
                // the generic branch that follows.
                ModelState.AddModelError(string.Empty,
                    "The server does not support account requests yet. Please contact your administrator directly.");
                return View(model);
            }

            // For any other non-success status, such as 400 or 500, the response body is read and
            // logged to aid diagnosis, and the user sees only a generic message.
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(cts.Token);
                _logger.LogWarning("Access request failed: {Status} {Body}", response.StatusCode, body);
                ModelState.AddModelError(string.Empty,
                    "Your request could not be submitted. Please try again or contact your administrator.");
                return View(model);
            }

            _logger.LogInformation(
                "Access request submitted for {Email} ({Organization})",
                model.Email, model.OrganizationName);

            // TempData keeps the message across the redirect, so it is available to the request
            // that renders the sign-in page.
            TempData["SuccessMessage"] =
                "Your request has been sent to your organization's administrator. You'll be able to sign in once it's approved.";
            // Redirecting after a successful POST means a browser refresh does not submit the
            // request a second time.
            return RedirectToAction(nameof(Login));
        }
        catch (HttpRequestException ex)
        {
            // HttpRequestException covers failures such as DNS or connection errors. Exceptions of
            // any other type are not caught here and propagate out of the action.
            _logger.LogWarning(ex, "Network error submitting access request");
            ModelState.AddModelError(string.Empty,
                "Unable to reach the server. Please check your connection and try again.");
            return View(model);
        }
        catch (OperationCanceledException ex)
        {
            _logger.LogWarning(ex, "Timeout submitting access request");
            ModelState.AddModelError(string.Empty,
                "The server took too long to respond. Please try again or contact your administrator.");
            return View(model);
        }
    }

    /// <summary>Sign-in page.</summary>
    [HttpGet]
    [AllowAnonymous]
    public IActionResult Login()
    {
        // Anonymous GET action for the sign-in page; RequestAccess redirects here after a
        // successful submission.
        return View();
    }

    /// <summary>
    /// Obtains an admin token from the remote sync server and stores it in the session.
    /// </summary>
    private async Task ObtainAdminTokenAsync(string password)
    {
        // This method never throws, because every failure is logged as a warning. The session is
        // only changed when a usable token comes back, so callers must tolerate the "AdminToken"
        // session key being absent.
        try
        {
            var apiBaseUrl = Flex.Services.SyncEndpoint.BaseUrl;
            if (string.IsNullOrEmpty(apiBaseUrl))
            {
                _logger.LogWarning("Cannot obtain admin token: Sync:ApiBaseUrl not configured");
                return;
            }

            // A bearer token is required to call /api/admin/authenticate
            var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();
            // Without a registration token the authenticate call cannot carry a bearer header, so
            // the method returns before sending anything.
            if (registrationInfo == null || string.IsNullOrEmpty(registrationInfo.ApiToken))
            {
                _logger.LogWarning("Cannot obtain admin token: device not registered");
                return;
            }

            var client = _httpClientFactory.CreateClient("SyncApi");
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", registrationInfo.ApiToken);

            // The email comes from the current principal's name, so the right identity is sent
            // only when the request's user is already set. If it is not, an empty email string is
            // posted.
            var payload = new { email = User.Identity?.Name ?? "", password = password };
            var json = System.Text.Json.JsonSerializer.Serialize(payload);
            var content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");

            var response = await client.PostAsync(
                apiBaseUrl + "/api/admin/authenticate", content);

            // The body is read before the status check so it can be included in the failure log.
            var jsonBody = await response.Content.ReadAsStringAsync();

            // A token is stored only when three things hold: the status is successful, the JSON
            // has an "adminToken" property, and that property is a non-empty string. Every other
            // outcome reaches the warning below. Invalid JSON, a non-object root or a non-string
            // token throw instead, and the catch block handles them.
            if (response.IsSuccessStatusCode)
            {
                var result = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(jsonBody);
                if (result.TryGetProperty("adminToken", out var tokenElement))
                {
                    var adminToken = tokenElement.GetString();
                    if (!string.IsNullOrEmpty(adminToken))
                    {
                        // Stored under the session key "AdminToken", which replaces any value from
                        // an earlier call in the same session.
                        HttpContext.Session.SetString("AdminToken", adminToken);
                        _logger.LogInformation("Admin token obtained and stored in session");
                        return;
                    }
                }
            }

            _logger.LogWarning("Failed to obtain admin token: {StatusCode} - {Body}",
                (int)response.StatusCode, jsonBody);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error obtaining admin token — admin operations may fail");
        }
    }

    private async Task<RemoteAuthResult> TryRemoteAuthenticationAsync(string email, string password)
    {
        // IsConnectionError separates "server not configured or unreachable" from "server rejected
        // the credentials". A non-success status such as 401 returns Success=false with
        // IsConnectionError left false. Any exception, including a JSON parse failure, is reported
        // as a connection error.
        try
        {
            var apiBaseUrl = Flex.Services.SyncEndpoint.BaseUrl;
            if (string.IsNullOrEmpty(apiBaseUrl))
            {
                return new RemoteAuthResult { Success = false, IsConnectionError = true };
            }

            var client = _httpClientFactory.CreateClient("SyncApi");
            var payload = new { email = email, password = password };
            var json = System.Text.Json.JsonSerializer.Serialize(payload);
            var content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");

            // Unlike the admin authenticate call, this validation request carries no bearer
            // header.
            var response = await client.PostAsync(
                apiBaseUrl + "/api/auth/validate", content);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Remote auth request failed with status {StatusCode}", response.StatusCode);
                return new RemoteAuthResult { Success = false };
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            // The case-insensitive option lets camelCase JSON properties bind to the PascalCase
            // members of RemoteAuthResult. The outcome, including Success, is taken from the body,
            // so a 200 response can still report a failure.
            var data = System.Text.Json.JsonSerializer.Deserialize<RemoteAuthResult>(responseContent,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // A body of literal JSON null deserializes to null, which is turned into a plain
            // failure here.
            return data ?? new RemoteAuthResult { Success = false };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during remote authentication for {Email}", email);
            return new RemoteAuthResult { Success = false, IsConnectionError = true };
        }
    }

    private async Task<ApplicationUser?> CreateOrUpdateLocalUserFromRemoteAsync(RemoteAuthResult remoteAuth, string password)
    {
        // Returns null on any failure. Organization rows created or updated before that point
        // remain saved, because each SaveChangesAsync commits on its own.
        try
        {
            // Ensure organization exists for user
            // Priority: 1) Use organization SyncId from remote if available
            //           2) Auto-assign to System org if user is SystemAdmin without org
            //           3) Fall back to org Id=1
            int localOrgId;

            // Example: if remote sends OrganizationSyncId G and a local org has SyncId G, that org
            // is used. If none has G but the existing user's org still has an empty SyncId, that
            // org is reused. If neither exists, a new org is created with G.
            if (remoteAuth.OrganizationSyncId.HasValue && remoteAuth.OrganizationSyncId.Value != Guid.Empty)
            {
                // Look up local organization by SyncId
                var targetSyncId = remoteAuth.OrganizationSyncId.Value;
                // All organizations are loaded and the SyncId comparison is made in memory.
                var orgs = await _context.Organizations.ToListAsync();
                var localOrg = orgs.FirstOrDefault(o => o.SyncId == targetSyncId);
                // The user is looked up by email first and then by remote user id, the same order
                // used further down. This finds the org the user currently belongs to.
                var existingUser = await _userManager.FindByEmailAsync(remoteAuth.Email);
                existingUser ??= await _userManager.FindByIdAsync(remoteAuth.UserId);
                var neverSyncedOrg = existingUser == null ? null
                    : orgs.FirstOrDefault(o => o.Id == existingUser.OrganizationId && o.SyncId == Guid.Empty);
                if (localOrg != null)
                {
                    localOrgId = localOrg.Id;
                    _logger.LogInformation("Found local org {OrgId} by SyncId {SyncId}", localOrgId, remoteAuth.OrganizationSyncId);
                }
                else if (neverSyncedOrg != null)
                {
                    // The existing user's never-synced organization takes on the remote SyncId below
                    localOrgId = neverSyncedOrg.Id;
                }
                else
                {
                    // Create the organization locally from the data returned by authentication
                    _logger.LogInformation("Organization with SyncId {SyncId} not found locally, creating from auth data...", remoteAuth.OrganizationSyncId);
                    // The new org takes the remote SyncId and name, is marked as already synced,
                    // and falls back to "Unknown Organization" when no name arrives.
                    var newOrg = new Organization
                    {
                        Name = remoteAuth.OrganizationName ?? "Unknown Organization",
                        SyncId = targetSyncId,
                        LastSyncedUtc = DateTime.UtcNow,
                        IsPendingSync = false
                    };
                    _context.Organizations.Add(newOrg);
                    // The org is saved before newOrg.Id is read, because the job-status
                    // initialisation and the user's OrganizationId both depend on that Id.
                    await _context.SaveChangesAsync();
                    // The user's email is passed as the userId argument of the job-status
                    // initialisation.
                    await InitializeJobStatusesAsync(newOrg.Id, remoteAuth.Email);
                    _logger.LogInformation("Created local organization {OrgName} (Id={OrgId}, SyncId={SyncId})",
                        newOrg.Name, newOrg.Id, newOrg.SyncId);
                    localOrgId = newOrg.Id;
                }
            }
            else if (remoteAuth.Roles?.Contains("SystemAdmin", StringComparer.OrdinalIgnoreCase) == true)
            {
                // SystemAdmin users without a specific organization should be in the System organization
                var systemOrg = await _context.Organizations.FirstOrDefaultAsync(o => o.Name == "System");
                // The System org is matched by exact name. It is created with an empty SyncId only
                // when it is missing, and it then receives default job statuses like any other new
                // organization.
                if (systemOrg == null)
                {
                    systemOrg = new Organization { Name = "System", SyncId = Guid.Empty };
                    _context.Organizations.Add(systemOrg);
                    await _context.SaveChangesAsync();
                    await InitializeJobStatusesAsync(systemOrg.Id, remoteAuth.Email);
                    _logger.LogInformation("Created System organization for SystemAdmin user");
                }
                localOrgId = systemOrg.Id;
                _logger.LogInformation("SystemAdmin user {Email} assigned to System organization (Id={OrgId})", remoteAuth.Email, localOrgId);
            }
            else
            {
                // Fallback to org Id=1 for regular users without organization assignment
                _logger.LogWarning("User {Email} has no OrganizationSyncId from remote and is not SystemAdmin, using default org", remoteAuth.Email);
                // Regular users with no remote organization go to org 1. If that row is missing,
                // no local user is created and the method returns null.
                localOrgId = 1;

                var defaultOrgExists = await _context.Organizations.AnyAsync(o => o.Id == localOrgId);
                if (!defaultOrgExists)
                {
                    _logger.LogError("Default organization (Id=1) does not exist and user has no org assigned");
                    return null;
                }
            }

            // Find existing user by email or remote ID
            var user = await _userManager.FindByEmailAsync(remoteAuth.Email);
            // A new user takes the remote UserId as its primary key, so a user not found by email
            // can still be matched by that id on later logins.
            user ??= await _userManager.FindByIdAsync(remoteAuth.UserId);

            // The normalized fields are set explicitly with ToUpperInvariant, and EmailConfirmed
            // is true, so the account can sign in without a confirmation step. SyncId falls back
            // to a fresh Guid only when remote sends none.
            if (user == null)
            {
                // Create new local user
                user = new ApplicationUser
                {
                    Id = remoteAuth.UserId,
                    UserName = remoteAuth.Email,
                    Email = remoteAuth.Email,
                    NormalizedUserName = remoteAuth.Email.ToUpperInvariant(),
                    NormalizedEmail = remoteAuth.Email.ToUpperInvariant(),
                    EmailConfirmed = true,
                    FirstName = remoteAuth.FirstName ?? "",
                    LastName = remoteAuth.LastName ?? "",
                    OrganizationId = localOrgId,
                    IsActive = true,
                    SyncId = remoteAuth.UserSyncId ?? Guid.NewGuid()
                };

                // CreateAsync hashes the password and runs Identity's user and password
                // validators. If any of them fails, the user is not created and null is returned.
                var result = await _userManager.CreateAsync(user, password);
                if (!result.Succeeded)
                {
                    _logger.LogError("Failed to create local user: {Errors}", string.Join(", ", result.Errors.Select(e => e.Description)));
                    return null;
                }

                _logger.LogInformation("Created local user {Email} from remote auth with local org {OrgId}, SyncId {SyncId}", user.Email, localOrgId, user.SyncId);
            }
            else
            {
                // Update existing local user with latest info
                var needsUpdate = false;

                // If the user is currently parented to a never-synced local org (SyncId==empty)
                // while remote says otherwise, adopt the remote SyncId into the local org rather than
                // creating a duplicate.
                if (remoteAuth.OrganizationSyncId.HasValue && remoteAuth.OrganizationSyncId.Value != Guid.Empty)
                {
                    // Example: the user is in org 3 with an empty SyncId and remote says G. If no
                    // other org holds G, org 3 takes G and the user stays there. If the earlier
                    // lookup already found another org with G, the duplicate check stops the
                    // adoption and the move at the step below applies instead.
                    var userLocalOrg = await _context.Organizations.FirstOrDefaultAsync(o => o.Id == user.OrganizationId);
                    if (userLocalOrg != null && userLocalOrg.SyncId == Guid.Empty)
                    {
                        // Check first that no other local org already uses this SyncId (would violate unique index)
                        var dup = (await _context.Organizations.ToListAsync())
                            .Any(o => o.Id != userLocalOrg.Id && o.SyncId == remoteAuth.OrganizationSyncId.Value);
                        if (!dup)
                        {
                            _logger.LogInformation(
                                "Adopting remote SyncId for never-synced organization {OrgName}: local {LocalSyncId} -> remote {RemoteSyncId}",
                                userLocalOrg.Name, userLocalOrg.SyncId, remoteAuth.OrganizationSyncId.Value);
                            userLocalOrg.SyncId = remoteAuth.OrganizationSyncId.Value;
                            // The adopted SyncId is saved straight away, separately from the user
                            // update that follows.
                            await _context.SaveChangesAsync();
                            localOrgId = userLocalOrg.Id;
                        }
                        else
                        {
                            _logger.LogWarning(
                                "Not adopting remote SyncId {RemoteSyncId} onto org {OrgName} — another local org already holds it; moving user instead",
                                remoteAuth.OrganizationSyncId.Value, userLocalOrg.Name);
                        }
                    }
                    else if (userLocalOrg != null && userLocalOrg.SyncId != remoteAuth.OrganizationSyncId.Value)
                    {
                        // When the user's org already has a different, non-empty SyncId, this
                        // branch only logs. localOrgId was resolved earlier, and the reassignment
                        // happens in the step below.
                        _logger.LogInformation("User {Email}'s local org {OrgName} ({LocalSyncId}) differs from remote org ({RemoteSyncId}) — moving user to local org {TargetOrgId}",
                            user.Email, userLocalOrg.Name, userLocalOrg.SyncId, remoteAuth.OrganizationSyncId.Value, localOrgId);
                    }
                }

                // This covers every branch above: adoption, a duplicate, a different SyncId, the
                // System org and the default org.
                if (user.OrganizationId != localOrgId)
                {
                    user.OrganizationId = localOrgId;
                    needsUpdate = true;
                    _logger.LogInformation("Updated local user {Email} organization to {OrgId}", user.Email, localOrgId);
                }

                // Fix SyncId mismatch — critical for contactor sync data queries
                if (remoteAuth.UserSyncId.HasValue && remoteAuth.UserSyncId.Value != Guid.Empty &&
                    user.SyncId != remoteAuth.UserSyncId.Value)
                {
                    _logger.LogInformation(
                        "Adopting remote SyncId for user {Email}: local {LocalSyncId} -> remote {RemoteSyncId}",
                        user.Email, user.SyncId, remoteAuth.UserSyncId.Value);
                    user.SyncId = remoteAuth.UserSyncId.Value;
                    needsUpdate = true;
                }

                // Names are overwritten only with non-empty remote values, so blank remote fields
                // never erase local names.
                if (!string.IsNullOrEmpty(remoteAuth.FirstName) && user.FirstName != remoteAuth.FirstName)
                {
                    user.FirstName = remoteAuth.FirstName;
                    needsUpdate = true;
                }

                if (!string.IsNullOrEmpty(remoteAuth.LastName) && user.LastName != remoteAuth.LastName)
                {
                    user.LastName = remoteAuth.LastName;
                    needsUpdate = true;
                }

                // All field changes made above are written with a single UpdateAsync, and only
                // when at least one of them changed.
                if (needsUpdate)
                {
                    await _userManager.UpdateAsync(user);
                }

                // Update password to match remote server (critical for contactor sync auth)
                var hasher = new PasswordHasher<ApplicationUser>();
                var newHash = hasher.HashPassword(user, password);
                if (user.PasswordHash != newHash)
                {
                    // Assigning PasswordHash directly and calling UpdateAsync stores the hash of
                    // the remotely accepted password. This does not run the password validators
                    // that CreateAsync applies to new users.
                    user.PasswordHash = newHash;
                    await _userManager.UpdateAsync(user);
                    _logger.LogInformation("Updated password for legacy user {Email} to match remote", user.Email);
                }
            }

            // Sync roles from remote server
            await AssignRolesFromRemoteAsync(user, remoteAuth.Roles);

            // Both newly created and updated users reach this return after their roles have been
            // assigned.
            return user;
        }
        catch (Exception ex)
        {
            // Any exception is logged and turned into null. Earlier SaveChangesAsync calls in this
            // method are not rolled back.
            _logger.LogError(ex, "Error creating/updating local user from remote auth");
            return null;
        }
    }

    private async Task<Organization?> PullOrganizationFromRemoteAsync(Guid organizationSyncId, string userEmail)
    {
        // Returns null for every failure: no base URL, no registration, a bad status, no matching
        // entity, or an exception. An Organization row is added only when the pulled entity
        // matches the requested SyncId.
        try
        {
            var apiBaseUrl = Flex.Services.SyncEndpoint.BaseUrl;
            if (string.IsNullOrEmpty(apiBaseUrl))
            {
                _logger.LogError("Sync:ApiBaseUrl not configured");
                return null;
            }

            var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();
            if (registrationInfo == null)
            {
                _logger.LogError("Device not registered - cannot pull organization");
                return null;
            }

            var client = _httpClientFactory.CreateClient("SyncApi");
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", registrationInfo.ApiToken);

            // Call server-side sync pull endpoint to get ONLY this organization's data
            var pullRequest = new
            {
                deviceId = registrationInfo.DeviceId,
                entityTypes = new[] { "Organization" },
                userEmail = userEmail,
                userOrganizationSyncId = organizationSyncId,
                lastSyncVersion = 0,  // Get all data
                userRole = "",
                lastSyncTimestamp = (DateTime?)null
            };

            // The request asks only for the "Organization" entity type, scoped to this user and
            // organization. lastSyncVersion 0 and a null timestamp request the full set, not
            // changes since a previous pull.
            var json = System.Text.Json.JsonSerializer.Serialize(pullRequest);
            var content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");

            var response = await client.PostAsync(
                apiBaseUrl + "/api/sync/pull", content);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError("Failed to pull organization from remote: {StatusCode} - {Error}", response.StatusCode, error);
                return null;
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            var pullResponse = System.Text.Json.JsonSerializer.Deserialize<SyncPullResponseDto>(responseContent,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // The response must contain an "Organization" entry in its Entities dictionary. A
            // missing dictionary or key counts as "not found".
            if (pullResponse?.Entities == null || !pullResponse.Entities.TryGetValue("Organization", out var orgEntities))
            {
                _logger.LogWarning("No organizations returned from remote");
                return null;
            }

            // The response may list several organizations, so the one with the requested SyncId is
            // selected.
            var remoteOrg = orgEntities.FirstOrDefault(e => e.SyncId == organizationSyncId);
            if (remoteOrg == null)
            {
                _logger.LogWarning("Organization with SyncId {SyncId} not found in pull response", organizationSyncId);
                return null;
            }

            // Create local organization marked as synced
            var org = new Organization
            {
                Name = remoteOrg.Data.TryGetValue("Name", out var name) ? name?.ToString() ?? "Unknown" : "Unknown",
                SyncId = organizationSyncId,
                SyncVersion = remoteOrg.SyncVersion,
                LastSyncedUtc = DateTime.UtcNow,
                IsPendingSync = false
            };

            // The org is saved before its Id is used for job-status initialisation. It keeps the
            // remote SyncVersion and is marked as not pending sync.
            _context.Organizations.Add(org);
            await _context.SaveChangesAsync();
            await InitializeJobStatusesAsync(org.Id, userEmail);

            _logger.LogInformation("Successfully pulled and created organization {OrgName} (Id={OrgId}, SyncId={SyncId})",
                org.Name, org.Id, org.SyncId);
            return org;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error pulling organization from remote");
            return null;
        }
    }

    /// <summary>
    /// An organization created here gets the default job statuses, as every new organization does (the status
    /// service waits for the first sync pull where sync is on).
    /// </summary>
    private Task InitializeJobStatusesAsync(int organizationId, string userId) =>
        HttpContext.RequestServices.GetRequiredService<IJobStatusService>().InitializeDefaultStatusesAsync(organizationId, userId);

    /// <summary>
    /// Authenticates against the remote server a second time only to refresh roles. Roles are
    /// applied only when authentication succeeds and at least one role is returned, so an empty
    /// remote role list leaves the local roles unchanged.
    /// </summary>
    private async Task SyncUserRolesFromRemoteAsync(ApplicationUser user, string password)
    {
        try
        {
            var remoteAuth = await TryRemoteAuthenticationAsync(user.Email, password);
            // A connection error and rejected credentials are treated the same here: in both cases
            // no roles change.
            if (remoteAuth.Success && remoteAuth.Roles.Any())
            {
                await AssignRolesFromRemoteAsync(user, remoteAuth.Roles);
            }
        }
        catch (Exception ex)
        {
            // Failures are logged as warnings and never propagate, so a failed role refresh does
            // not block whatever the caller does next.
            _logger.LogWarning(ex, "Failed to sync roles from remote for {Email}", user.Email);
        }
    }
}
