/*
 * Processes the posted login form. It rejects deactivated accounts. If sync is on and the app is
 * not web-hosted, it picks a sync server for the email and may auto-register the device. It then
 * picks how to authenticate: local password sign-in, remote authentication, or local sign-in gated
 * by a stored offline token when the network is down. After sign-in it adds a remote check for
 * SystemAdmin accounts and pulls roles and sync ids from the remote side. Finally it rewrites the
 * stored OrganizationId claim, signs in again and redirects.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Flex.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

public partial class AccountController : Controller
{
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Login(LoginViewModel model)
    {
        if (!ModelState.IsValid)
            return View(model);

        var user = await _userManager.FindByEmailAsync(model.Email);
        // A deactivated account is refused before any network call. An unknown email (null user)
        // goes on, because the account may exist only on the remote server and be created locally
        // below.
        if (user != null && !user.IsActive)
        {
            ModelState.AddModelError(string.Empty, "This account has been deactivated.");
            return View(model);
        }

        var syncEnabled = _configuration.GetValue<bool>("Sync:Enabled");

        var isRegistered = _deviceRegistrationService.IsDeviceRegistered();

        // Starts as Failed, so a branch that never assigns it leaves the login failing. One case
        // is a remote success where the local user could not be created or updated.
        Microsoft.AspNetCore.Identity.SignInResult result = Microsoft.AspNetCore.Identity.SignInResult.Failed;
        RemoteAuthResult? syncResult = null;
        // Set only when the device-verified branch runs. The SystemAdmin check reads it to tell a
        // password mismatch on a verified device apart from other remote failures.
        var localUserVerifiedAgainstSync = false;
        var isWebHosted = _configuration.GetValue<bool>("Hosting:WebHosted");

        // Resolves the sync server for this email before device registration and verification use
        // it. Web-hosted instances skip this and auto-registration.
        if (syncEnabled && !isWebHosted)
        {
            await _syncServerResolver.ResolveForEmailAsync(model.Email, CancellationToken.None);
        }

        // Each auto-registration outcome leads somewhere different. Success continues the login as
        // registered. NotSupported and unclassified errors send the user to manual registration.
        // Bad credentials and network errors stay on the form.
        if (syncEnabled && !isRegistered && !isWebHosted)
        {
            var autoResult = await _deviceRegistrationService.RegisterDeviceAutoAsync(model.Email, model.Password);
            if (autoResult.Success)
            {
                isRegistered = true;
                _logger.LogInformation("Device auto-registered during login for {Email}", model.Email);
            }
            else if (autoResult.NotSupported)
            {
                return RedirectToAction(nameof(DeviceRegistration));
            }
            else if (autoResult.InvalidCredentials)
            {
                ModelState.AddModelError(string.Empty, "Invalid credentials.");
                return View(model);
            }
            else if (autoResult.NetworkError)
            {
                ModelState.AddModelError(string.Empty, "Unable to reach the server to register this device. An internet connection is required for the first sign-in on this device.");
                return View(model);
            }
            else
            {
                // An unclassified failure shows the service's own error message if it gave one,
                // otherwise a generic prompt for a registration key.
                TempData["ErrorMessage"] = autoResult.Error ?? "Automatic device registration failed. Enter a registration key to continue.";
                return RedirectToAction(nameof(DeviceRegistration));
            }
        }

        // Registered devices ask the remote side whether this user is verified here. The three
        // branches are network error, not verified, and already verified.
        if (syncEnabled && isRegistered)
        {
            var deviceStatus = await CheckDeviceVerificationAsync(model.Email);

            if (deviceStatus.NetworkError)
            {
                // Offline, the stored token only decides whether a local password sign-in may be
                // tried. Without one, an unverified first login on this device cannot go ahead.
                var offlineToken = await GetOfflineTokenAsync(model.Email);
                if (offlineToken != null)
                {
                    _logger.LogInformation("Network unavailable, using offline auth for {Email}", model.Email);
                    result = await _signInManager.PasswordSignInAsync(model.Email, model.Password, model.RememberMe, false);
                }
                else
                {
                    _logger.LogWarning("Network unavailable and no offline token for {Email}", model.Email);
                    ModelState.AddModelError(string.Empty, "Internet connection required for first login on this device.");
                    return View(model);
                }
            }
            else if (!deviceStatus.Verified)
            {
                _logger.LogInformation("User {Email} not verified on this device, requiring remote auth", model.Email);

                // An unverified user must pass remote authentication with device credentials. On
                // success the local account is created or updated with the typed password, so
                // later local sign-ins work.
                syncResult = await TryRemoteAuthenticationWithDeviceAsync(model.Email, model.Password);

                if (syncResult.Success)
                {
                    user = await CreateOrUpdateLocalUserFromRemoteAsync(syncResult, model.Password);
                    if (user != null)
                    {
                        result = Microsoft.AspNetCore.Identity.SignInResult.Success;
                        _logger.LogInformation("User {Email} authenticated and verified via remote server", model.Email);

                        // The offline token is stored only when token, user sync id and expiry are
                        // all present. Otherwise a later offline login on this device gets no
                        // token from this sign-in.
                        if (!string.IsNullOrEmpty(syncResult.OfflineToken) && syncResult.UserSyncId != null && syncResult.TokenExpiresAt != null)
                        {
                            await StoreOfflineTokenAsync(model.Email, syncResult.UserSyncId.Value, syncResult.OfflineToken, syncResult.TokenExpiresAt.Value);
                        }
                    }
                }
                else
                {
                    ModelState.AddModelError(string.Empty, "Invalid credentials.");
                    return View(model);
                }
            }
            else
            {
                _logger.LogDebug("User {Email} already verified on this device", model.Email);
                localUserVerifiedAgainstSync = true;
                result = await _signInManager.PasswordSignInAsync(model.Email, model.Password, model.RememberMe, false);

                // A cached device-verified flag can be stale after a password change. If the local hash no longer
                // matches the password that was just typed, fall through to remote authentication.
                if (!result.Succeeded)
                {
                    syncResult = await TryRemoteAuthenticationWithDeviceAsync(model.Email, model.Password);
                    if (syncResult.Success)
                    {
                        user = await CreateOrUpdateLocalUserFromRemoteAsync(syncResult, model.Password);
                        if (user != null)
                        {
                            result = Microsoft.AspNetCore.Identity.SignInResult.Success;
                            if (!string.IsNullOrEmpty(syncResult.OfflineToken) && syncResult.UserSyncId != null && syncResult.TokenExpiresAt != null)
                            {
                                await StoreOfflineTokenAsync(model.Email, syncResult.UserSyncId.Value, syncResult.OfflineToken, syncResult.TokenExpiresAt.Value);
                            }
                        }
                    }
                }
            }
        }
        else
        {
            // Reached when sync is disabled or the device is unregistered. Local sign-in is tried
            // first. If sync is on, remote authentication without device credentials is the
            // fallback, and no offline token is stored on this path.
            result = await _signInManager.PasswordSignInAsync(model.Email, model.Password, model.RememberMe, false);

            if (!result.Succeeded && syncEnabled)
            {
                syncResult = await TryRemoteAuthenticationAsync(model.Email, model.Password);

                if (syncResult.Success)
                {
                    user = await CreateOrUpdateLocalUserFromRemoteAsync(syncResult, model.Password);
                    if (user != null)
                    {
                        result = Microsoft.AspNetCore.Identity.SignInResult.Success;
                        _logger.LogInformation("User {Email} authenticated via remote server", model.Email);
                    }
                }
            }
        }

        // Remote branches give back the user they created. This reload covers a success while user
        // is still null.
        if (result.Succeeded && user == null)
        {
            user = await _userManager.FindByEmailAsync(model.Email);
        }

        if (!result.Succeeded || user == null)
        {
            ModelState.AddModelError(string.Empty, "Invalid login attempt.");
            return View(model);
        }

        // A SystemAdmin must also pass remote authentication unless remote authentication already
        // succeeded in this request. Failure signs out the cookie that PasswordSignInAsync issued.
        if (await _userManager.IsInRoleAsync(user, "SystemAdmin"))
        {
            if (syncResult == null || !syncResult.Success)
            {
                var adminCheck = await TryRemoteAuthenticationAsync(model.Email, model.Password);
                if (!adminCheck.Success)
                {
                    // A verified device with a reachable server that rejects the password means
                    // the local admin role no longer matches the remote account, so the role is
                    // removed. A connection error leaves the role in place.
                    if (localUserVerifiedAgainstSync && !adminCheck.IsConnectionError)
                    {
                        _logger.LogWarning("SystemAdmin {Email} could not be verified against remote (device verified, password mismatch). Stripping SystemAdmin role.", model.Email);
                        await _userManager.RemoveFromRoleAsync(user, "SystemAdmin");
                        await _signInManager.SignOutAsync();
                        ModelState.AddModelError(string.Empty, "Invalid login attempt.");
                        return View(model);
                    }

                    _logger.LogWarning("SystemAdmin {Email} failed remote verification - possible security breach attempt", model.Email);
                    await _signInManager.SignOutAsync();
                    ModelState.AddModelError(string.Empty, "SystemAdmin accounts require remote server verification. Please check your credentials or network connection.");
                    return View(model);
                }

                _logger.LogInformation("SystemAdmin {Email} verified against remote server", model.Email);
                // Keeping the admin check result lets the SyncId adoption below and the
                // organization adoption use its data.
                syncResult = adminCheck;
            }

            // Adopts the remote user sync id only when it is present, non-empty and differs from
            // the local one. An empty Guid never overwrites the local value.
            if (syncResult?.UserSyncId != null
                && syncResult.UserSyncId.Value != Guid.Empty
                && user.SyncId != syncResult.UserSyncId.Value)
            {
                _logger.LogInformation("Adopting remote SyncId for SystemAdmin {Email}: {LocalSyncId} -> {RemoteSyncId}",
                    user.Email, user.SyncId, syncResult.UserSyncId.Value);
                user.SyncId = syncResult.UserSyncId.Value;
                await _userManager.UpdateAsync(user);
            }
        }

        if (syncEnabled)
        {
            await SyncUserRolesFromRemoteAsync(user, model.Password);
            await AdoptOrganizationSyncIdFromRemoteAsync(user, syncResult);
            // A failed token refresh is logged and swallowed, so the login still completes.
            try { await _deviceRegistrationService.RefreshTokenAsync(); } catch (Exception ex) { _logger.LogWarning(ex, "Device token refresh failed during login — will retry next login"); }
        }

        // Clears any cookie issued by PasswordSignInAsync, so the cookie from SignInAsync below is
        // issued after the OrganizationId claim is rewritten.
        await _signInManager.SignOutAsync();

        var claims = new List<Claim>();
        claims.Add(new Claim("OrganizationId", user.OrganizationId.ToString()));

        var existingClaims = await _userManager.GetClaimsAsync(user);
        // Every stored OrganizationId claim is removed before the current one is added. This
        // leaves exactly one, even if several had piled up.
        var orgClaims = existingClaims.Where(c => c.Type == "OrganizationId").ToList();
        if (orgClaims.Any())
            await _userManager.RemoveClaimsAsync(user, orgClaims);

        await _userManager.AddClaimsAsync(user, claims);

        await _signInManager.SignInAsync(user, model.RememberMe);

        // SystemAdmins get an admin token with the typed password and go to the admin area. The
        // background sync below does not start for them.
        if (await _userManager.IsInRoleAsync(user, "SystemAdmin"))
        {
            _logger.LogInformation("SystemAdmin login - automatic sync disabled");
            await ObtainAdminTokenAsync(model.Password);
            return RedirectToAction("Index", "SystemAdmin");
        }

        // Fire-and-forget: the discarded task is not awaited, so the redirect does not wait for
        // the sync, and any error it raises is not seen here.
        _ = TriggerSyncInBackgroundAsync(user.OrganizationId, user.Id);

        // Sets a session flag for the setup checklist. Only non-admin logins reach this point.
        HttpContext.Session.SetString("SetupChecklist_TakeoverPending", "1");
        return RedirectToAction("Index", "Home");
    }
}
