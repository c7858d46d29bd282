/*
 * Serves the system-wide administration pages of an ASP.NET Core MVC app, open only to the
 * SystemAdmin role: users, organizations, device registrations, registration keys, installer
 * updates and sync health. Most actions work against a remote sync server. They read
 * SyncEndpoint.BaseUrl and the device registration, then build a named HttpClient that carries the
 * device API token as Bearer and the session's AdminToken as X-Admin-Token. Results are reported
 * through TempData before a redirect, or as JSON for script callers. User edits, deletes and
 * password resets go to the server first and are mirrored to the local Identity store only after
 * it accepts. The local database also supplies organization lists and pending-sync counts, and
 * WipeLocalOrgData empties one organization's rows table by table in dependency order.
 */
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;

namespace Flex.Controllers
{
    /// <summary>
    /// SystemAdmin-only controller for cross-organization user management.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "SystemAdmin")]
    public class SystemAdminController : Controller
    {
        /// <summary>
        /// Identity store for local users. It feeds the Index listing and finds users by id before
        /// each remote call, so their SyncId can be sent. It also receives the local mirror of
        /// profile, role and password changes once the server has accepted them.
        /// </summary>
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly RoleManager<IdentityRole> _roleManager;
        /// <summary>
        /// Local EF Core context. It supplies organization lists for the Index, edit and device
        /// pages and counts pending-sync rows. It also runs the set-based deletes and updates in
        /// DeleteUser and WipeLocalOrgData, which go straight to the database without the change
        /// tracker.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ILogger<SystemAdminController> _logger;
        /// <summary>
        /// Source of the named "SyncApi" clients. Each action asks for a new HttpClient instance
        /// and sets its own default headers on it, so the Bearer and admin headers set for one
        /// request are not carried over to a client used by another request.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Read only for the Sync:LegacyUpdateServers string array. That array lists extra servers
        /// that installer uploads, update pushes and the latest-version setting can also be sent
        /// to.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Supplies this device's registration record. Its ApiToken becomes the Bearer credential
        /// on every sync-server call, and most actions refuse to call out when the record is null
        /// or the token is empty.
        /// </summary>
        private readonly IDeviceRegistrationService _deviceRegistrationService;
        /// <summary>
        /// Sends the HTML credential and registration-key emails. Its boolean result only selects
        /// which TempData message is shown. A false result never rolls back the account or key the
        /// email refers to.
        /// </summary>
        private readonly IEmailService _emailService;

        /// <summary>
        /// Stores the injected services as given, with no null checks. Apart from these fields, the
        /// controller reads its per-request state from session, TempData and the request itself.
        /// </summary>
        public SystemAdminController(
            UserManager<ApplicationUser> userManager,
            RoleManager<IdentityRole> roleManager,
            ApplicationDbContext context,
            ILogger<SystemAdminController> logger,
            IHttpClientFactory httpClientFactory,
            IConfiguration configuration,
            IDeviceRegistrationService deviceRegistrationService,
            IEmailService emailService)
        {
            _userManager = userManager;
            _roleManager = roleManager;
            _context = context;
            _logger = logger;
            _httpClientFactory = httpClientFactory;
            _configuration = configuration;
            _deviceRegistrationService = deviceRegistrationService;
            _emailService = emailService;
        }

        /// <summary>
        /// Builds a sync-server client that carries the device's API token as a Bearer credential
        /// and, when the session holds one, the per-login admin token in X-Admin-Token. A null
        /// clientName falls back to "SyncApi". The headers are set on the client instance itself,
        /// so every request sent through it carries both.
        /// </summary>
        private HttpClient CreateAdminApiClient(string apiToken, string clientName = "SyncApi")
        {
            // The name selects the named-client registration, so any configured handlers or
            // timeout come from there. Every request made through this client still passes an
            // absolute URL built from SyncEndpoint.BaseUrl.
            var client = _httpClientFactory.CreateClient(clientName ?? "SyncApi");
            // Setting Authorization replaces any earlier value on this instance. The token is not
            // checked here; the callers that care about an empty token test it before calling.
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiToken);
            // The admin token lives only in session state. When the session has expired the header
            // is simply left off rather than failing here, and it is up to callers that need admin
            // rights to check first.
            var adminTokenFromSession = HttpContext.Session.GetString("AdminToken");
            if (!string.IsNullOrEmpty(adminTokenFromSession))
            {
                client.DefaultRequestHeaders.Add("X-Admin-Token", adminTokenFromSession);
            }
            return client;
        }

        /// <summary>
        /// Returns a redirect to Index with an error message when the session has no admin token,
        /// and null when the session is usable. Callers treat a non-null result as "stop and return
        /// this".
        /// </summary>
        private IActionResult? ValidateAdminSession()
        {
            // Reads the same session key that CreateAdminApiClient and CallRemoteAdminAsync use,
            // so all three agree on when the admin session counts as expired.
            var adminTokenFromSession = HttpContext.Session.GetString("AdminToken");
            if (string.IsNullOrEmpty(adminTokenFromSession))
            {
                TempData["ErrorMessage"] = "Admin session expired. Please log out and log back in.";
                // TempData keeps the message until it is read, so it is shown on the Index page
                // that this redirect leads to.
                return RedirectToAction(nameof(Index));
            }
            return null;
        }

        /// <summary>
        /// The common path for admin POSTs to the sync server. It never throws on network failure
        /// or timeout; instead it returns a tuple of (Success, Error, Content). Error is filled
        /// only on failure, and Content holds the raw response body whenever a response arrived.
        /// </summary>
        private async Task<(bool Success, string? Error, string? Content)> CallRemoteAdminAsync(string endpoint, object requestBody)
        {
            // This runs before any network work, so an expired admin session fails fast with a
            // message and no request is sent.
            var adminTokenFromSession = HttpContext.Session.GetString("AdminToken");
            if (string.IsNullOrEmpty(adminTokenFromSession))
                return (false, "Admin session expired. Please log out and log back in.", null);

            // The URL is built by plain concatenation of this base and the endpoint. Every
            // endpoint passed in by the callers here begins with a slash, so no separator is
            // added.
            var apiBaseUrl = SyncEndpoint.BaseUrl;
            if (string.IsNullOrEmpty(apiBaseUrl))
                return (false, "Sync API URL not configured. Admin operations require a server connection.", null);

            // The checks run in a fixed order: session token, then base URL, then registration.
            // Only the first failing check is reported, so a device that is both unregistered and
            // without a session shows only the session message.
            var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();
            if (registrationInfo == null || string.IsNullOrEmpty(registrationInfo.ApiToken))
                return (false, "Device is not registered. Please register this device first.", null);

            try
            {
                var client = CreateAdminApiClient(registrationInfo.ApiToken, clientName: "SyncApi");
                // The anonymous request objects are serialized with camelCase names. Their
                // property names are already lower-camel, so the JSON keys match them exactly.
                var json = JsonSerializer.Serialize(requestBody, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
                // StringContent sets the media type to application/json with a UTF-8 charset
                // parameter in the Content-Type header.
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                // No cancellation token is passed, so a slow server is limited only by the
                // client's timeout. That timeout surfaces below as TaskCanceledException.
                var response = await client.PostAsync($"{apiBaseUrl}{endpoint}", content);
                // The body is read before the status is checked, so the raw text can be returned
                // as Content on both the success and the failure path.
                var responseContent = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // A failed response may carry a JSON body with an "error" string. When the
                    // body is not JSON, or has no "error" field, the parse error is swallowed and
                    // the message falls back to the status code and reason phrase, for example
                    // "Server returned 409: Conflict".
                    try
                    {
                        // Deserializing into JsonElement accepts any JSON value. If the root is an
                        // array or a number, TryGetProperty throws InvalidOperationException, and
                        // if the error field is not a string, GetString throws. The empty catch
                        // absorbs both, and the status-code message is used instead.
                        var errorResult = JsonSerializer.Deserialize<JsonElement>(responseContent);
                        if (errorResult.TryGetProperty("error", out var errorProp))
                            return (false, errorProp.GetString(), responseContent);
                    }
                    catch { }

                    return (false, $"Server returned {(int)response.StatusCode}: {response.ReasonPhrase}", responseContent);
                }

                // Success here means only a 2xx status. The body is not parsed, and callers that
                // ignore Content treat any 2xx reply as done.
                return (true, null, responseContent);
            }
            catch (HttpRequestException ex)
            {
                // Connection failures are logged with the endpoint for tracing. The returned
                // message is generic and does not include the exception text.
                _logger.LogError(ex, "Network error calling admin endpoint {Endpoint}", endpoint);
                return (false, "Unable to connect to the sync server. Admin operations require an active server connection.", null);
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its timeout as TaskCanceledException. Other exceptions, such
                // as a failure while serializing the request body, are not caught here and reach
                // the calling action.
                return (false, "Request to sync server timed out. Please try again.", null);
            }
        }

        /// <summary>
        /// Returns the server's organization list sorted by name, or null on any failure: missing
        /// URL, an unregistered device, a non-success status, a missing "organizations" property,
        /// or an exception. Callers use null to mean "server unreachable" and an empty list to mean
        /// "server has none".
        /// </summary>
        private async Task<List<RemoteOrganizationOption>?> FetchRemoteOrganizationsAsync()
        {
            // Unlike CallRemoteAdminAsync, this read does not check the admin session first. With
            // no admin token the header is simply left off, and the server's reply decides the
            // outcome.
            var apiBaseUrl = SyncEndpoint.BaseUrl;
            if (string.IsNullOrEmpty(apiBaseUrl))
                return null;

            var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();
            if (registrationInfo == null || string.IsNullOrEmpty(registrationInfo.ApiToken))
                return null;

            try
            {
                var client = CreateAdminApiClient(registrationInfo.ApiToken, clientName: "SyncApi");
                var response = await client.GetAsync($"{apiBaseUrl}/api/sync/admin/organizations");
                // Any non-2xx status collapses to null. Only the numeric status, such as 401 or
                // 503, is logged.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Failed to fetch remote organizations: {Status}", (int)response.StatusCode);
                    return null;
                }

                var content = await response.Content.ReadAsStringAsync();
                // A root that is not a JSON object makes TryGetProperty throw. The catch below
                // turns that into null like any other failure.
                var result = JsonSerializer.Deserialize<JsonElement>(content);
                if (!result.TryGetProperty("organizations", out var orgsElement))
                    return null;

                var orgs = new List<RemoteOrganizationOption>();
                // EnumerateArray throws when organizations is not an array, for example JSON null
                // or an object. That also ends in the outer catch and a null result.
                foreach (var item in orgsElement.EnumerateArray())
                {
                    // Entries without a string syncId or without a name are skipped rather than
                    // failing the whole list. However, a syncId string that is not a valid GUID
                    // makes Guid.Parse throw, and the outer catch then turns the whole result into
                    // null.
                    if (item.TryGetProperty("syncId", out var syncIdElement) &&
                        item.TryGetProperty("name", out var nameElement) &&
                        syncIdElement.ValueKind == JsonValueKind.String)
                    {
                        // A JSON null name becomes an empty string, because GetString returns null
                        // for it and the ?? supplies "". A name that is a number or an object
                        // makes GetString throw, which turns the whole result into null.
                        orgs.Add(new RemoteOrganizationOption
                        {
                            SyncId = Guid.Parse(syncIdElement.GetString()!),
                            Name = nameElement.GetString() ?? ""
                        });
                    }
                }

                // OrderBy on strings uses the default culture-sensitive comparer, so the order
                // follows the current culture's rules rather than raw character codes.
                return orgs.OrderBy(o => o.Name).ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching remote organizations");
                return null;
            }
        }

        // GET: SystemAdmin
        public async Task<IActionResult> Index()
        {
            // The Include is needed so that OrganizationName can be read below without a lazy
            // load. Sorting is by organization name, then last name, then first name.
            var users = await _userManager.Users
                .Include(u => u.Organization)
                .OrderBy(u => u.Organization.Name)
                .ThenBy(u => u.LastName)
                .ThenBy(u => u.FirstName)
                .ToListAsync();

            var userViewModels = new List<SystemAdminUserViewModel>();
            // GetRolesAsync is called once per user, so building the page costs one role query per
            // user listed.
            foreach (var user in users)
            {
                var roles = await _userManager.GetRolesAsync(user);
                // Email falls back to an empty string and a missing organization to "Unknown", so
                // the view never receives null for either.
                userViewModels.Add(new SystemAdminUserViewModel
                {
                    Id = user.Id,
                    Email = user.Email ?? "",
                    FirstName = user.FirstName,
                    LastName = user.LastName,
                    OrganizationId = user.OrganizationId,
                    OrganizationName = user.Organization?.Name ?? "Unknown",
                    IsActive = user.IsActive,
                    Roles = roles.ToList(),
                    SyncId = user.SyncId
                });
            }

            // The organization list here comes from the local database, unlike the create form,
            // which asks the sync server. Organizations created on the server but not yet synced
            // are absent from this page.
            var viewModel = new SystemAdminIndexViewModel
            {
                Users = userViewModels,
                Organizations = await _context.Organizations.OrderBy(o => o.Name).ToListAsync(),
                AvailableRoles = FlexRoles.AllRoles.ToList()
            };

            return View(viewModel);
        }

        // GET: SystemAdmin/CreateUser
        public async Task<IActionResult> CreateUser()
        {
            // Organizations for the create form come from the sync server, not the local database,
            // because the new user is created remotely and identified there by organization
            // SyncId.
            var organizations = await FetchRemoteOrganizationsAsync();
            // Null means the server could not be asked. An empty list means the server answered
            // with no organizations, and the form is still shown then, with nothing to pick.
            if (organizations == null)
            {
                TempData["ErrorMessage"] = "Could not fetch organizations from server. Please check server connectivity.";
                return RedirectToAction(nameof(Index));
            }

            var viewModel = new SystemAdminCreateUserViewModel
            {
                Organizations = organizations,
                AvailableRoles = FlexRoles.AllRoles.ToList()
            };
            return View(viewModel);
        }

        // POST: SystemAdmin/CreateUser
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CreateUser(SystemAdminCreateUserViewModel model)
        {
            if (!ModelState.IsValid)
            {
                // When validation fails the organization list is re-fetched for the redisplayed
                // form. A server failure at this point degrades to an empty list instead of
                // redirecting away and losing the input.
                model.Organizations = await FetchRemoteOrganizationsAsync() ?? new List<RemoteOrganizationOption>();
                model.AvailableRoles = FlexRoles.AllRoles.ToList();
                return View(model);
            }

            // The user is created only on the sync server; no local Identity user is created here.
            // The local copy of the user has to arrive through sync.
            var (success, error, responseJson) = await CallRemoteAdminAsync(
                "/api/sync/admin/create-user",
                new
                {
                    email = model.Email,
                    firstName = model.FirstName,
                    lastName = model.LastName,
                    password = model.Password,
                    role = model.SelectedRole,
                    organizationSyncId = model.OrganizationSyncId
                });

            // On a server failure the action redirects instead of redisplaying the form. The typed
            // values, including the password, are not shown again and must be entered anew.
            if (!success)
            {
                // The error text is whatever the shared helper produced. That is either the
                // server's own error string, a status line, or one of the helper's fixed messages
                // about session, configuration, registration, connection or timeout.
                TempData["ErrorMessage"] = $"Failed to create user on server: {error}";
                return RedirectToAction(nameof(Index));
            }

            // Only the email and role are logged; the password from the form is never written to
            // the log.
            _logger.LogInformation("SystemAdmin created user {Email} with role {Role} on remote server", model.Email, model.SelectedRole);

            // Send credentials email if requested
            if (model.SendCredentialsEmail)
            {
                // model.Organizations is normally empty on a POST because the list is not posted
                // back. In that case the name falls through to the placeholder, and the lookup
                // below then re-fetches the list from the server.
                var orgName = model.Organizations?.FirstOrDefault(o => o.SyncId == model.OrganizationSyncId)?.Name ?? "your organization";
                // "your organization" is used as a sentinel meaning "name not found yet". If the
                // second lookup also fails, the email uses that wording.
                if (string.IsNullOrEmpty(orgName) || orgName == "your organization")
                {
                    // This second fetch is a full round trip to the server. It is made only when
                    // the credentials email is requested and the name was not already found.
                    var orgs = await FetchRemoteOrganizationsAsync();
                    orgName = orgs?.FirstOrDefault(o => o.SyncId == model.OrganizationSyncId)?.Name ?? "your organization";
                }
                // Every user-supplied value interpolated into the HTML is passed through
                // HtmlEncode. Doubled braces are literal CSS braces inside this interpolated
                // string.
                var emailBody = $@"
                <!DOCTYPE html>
                <html>
                <head>
                    <style>
                        body {{ font-family: Arial, sans-serif; line-height: 1.6; color: #333; }}
                        .container {{ max-width: 600px; margin: 0 auto; padding: 20px; }}
                        .header {{ background-color: #0066cc; color: white; padding: 20px; text-align: center; border-radius: 5px 5px 0 0; }}
                        .content {{ background-color: #f9f9f9; padding: 30px; border: 1px solid #ddd; }}
                        .credentials {{ background-color: #fff; border: 1px solid #ddd; padding: 15px; margin: 15px 0; border-radius: 5px; }}
                        .credentials td {{ padding: 5px 10px; }}
                        .warning {{ background-color: #fff3cd; border: 1px solid #ffc107; padding: 12px; border-radius: 5px; margin: 15px 0; }}
                        .footer {{ margin-top: 20px; padding-top: 15px; border-top: 1px solid #ddd; font-size: 12px; color: #666; }}
                    </style>
                </head>
                <body>
                    <div class='container'>
                        <div class='header'>
                            <h1>Welcome to Flex</h1>
                        </div>
                        <div class='content'>
                            <p>Hello {WebUtility.HtmlEncode(model.FirstName)},</p>
                            <p>An account has been created for you in <strong>Flex Inventory Management</strong> for <strong>{WebUtility.HtmlEncode(orgName)}</strong>.</p>

                            <p>Here are your login credentials:</p>
                            <div class='credentials'>
                                <table>
                                    <tr><td><strong>Email:</strong></td><td>{WebUtility.HtmlEncode(model.Email)}</td></tr>
                                    <tr><td><strong>Temporary Password:</strong></td><td><code>{WebUtility.HtmlEncode(model.Password)}</code></td></tr>
                                </table>
                            </div>

                            <div class='warning'>
                                <strong>Important:</strong> Please change your password after your first login. Go to <strong>Settings &gt; Change Password</strong> to update it.
                            </div>

                            <h3>Getting Started</h3>
                            <ol>
                                <li>Open the Flex application on your device</li>
                                <li>Log in with the credentials above</li>
                                <li>Change your password immediately</li>
                            </ol>

                            <div class='footer'>
                                <p>If you have any questions, please contact your system administrator.</p>
                            </div>
                        </div>
                    </div>
                </body>
                </html>";

                // An optional override address receives the credentials instead of the new user's
                // own email.
                var recipientEmail = !string.IsNullOrWhiteSpace(model.CredentialsEmailOverride)
                    ? model.CredentialsEmailOverride
                    : model.Email;

                // The subject line is fixed, and the HTML body carries the temporary password as
                // typed, encoded for HTML. The boolean result decides which of the messages below
                // is set.
                var emailSent = await _emailService.SendEmailAsync(recipientEmail, "Flex - Your Account Credentials",
                    emailBody);

                // A failed email does not undo the account creation. The user is told that the
                // account exists and that only the email failed.
                if (emailSent)
                {
                    TempData["SuccessMessage"] = $"User {model.Email} created on server with role {model.SelectedRole}. Credentials emailed to user.";
                }
                else
                {
                    TempData["SuccessMessage"] = $"User {model.Email} created on server with role {model.SelectedRole}.";
                    TempData["ErrorMessage"] = "Account created but failed to send credentials email.";
                }
            }
            else
            {
                // With no email requested, the password is not shown again on the Index page. This
                // differs from the two reset flows, which put the new password in TempData.
                TempData["SuccessMessage"] = $"User {model.Email} created on server with role {model.SelectedRole}.";
            }

            return RedirectToAction(nameof(Index));
        }

        // GET: SystemAdmin/EditUser/5
        public async Task<IActionResult> EditUser(string id)
        {
            // FindByIdAsync returns null for an unknown id, which becomes a 404 before any
            // organization or role is loaded.
            var user = await _userManager.FindByIdAsync(id);
            if (user == null)
                return NotFound();

            // Only the first role feeds the form. A user with several roles shows whichever comes
            // first in the returned list, and a user with none shows "User".
            var currentRoles = await _userManager.GetRolesAsync(user);
            // The organizations here are local rows keyed by local Id. This is why the POST has to
            // look up each organization's SyncId before calling the server.
            var viewModel = new SystemAdminEditUserViewModel
            {
                Id = user.Id,
                Email = user.Email ?? "",
                FirstName = user.FirstName,
                LastName = user.LastName,
                OrganizationId = user.OrganizationId,
                IsActive = user.IsActive,
                CurrentRole = currentRoles.FirstOrDefault() ?? "User",
                Organizations = await _context.Organizations.OrderBy(o => o.Name).ToListAsync(),
                AvailableRoles = FlexRoles.AllRoles.ToList()
            };

            return View(viewModel);
        }

        // POST: SystemAdmin/EditUser/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> EditUser(SystemAdminEditUserViewModel model)
        {
            // Validate non-SystemAdmin must belong to a non-System org
            if (model.SelectedRole != "SystemAdmin")
            {
                // Checked against local rows only. An organization that exists on the server but
                // has not reached this database fails this check.
                var orgExists = await _context.Organizations.AnyAsync(o => o.Id == model.OrganizationId);
                if (!orgExists)
                {
                    ModelState.AddModelError("OrganizationId", "A valid organization is required for non-SystemAdmin accounts.");
                }

                // The System organization is found by its exact name, "System". When no such
                // organization exists, this check is skipped.
                var systemOrg = await _context.Organizations.FirstOrDefaultAsync(o => o.Name == "System");
                // For example, choosing the System organization for the User role passes the
                // existence check above but fails this one, so exactly one error is shown.
                if (systemOrg != null && model.OrganizationId == systemOrg.Id)
                {
                    ModelState.AddModelError("OrganizationId", "Non-SystemAdmin accounts cannot be assigned to the System organization.");
                }
            }

            // For a SystemAdmin the organization checks above are skipped, so only the view
            // model's own validation decides here.
            if (!ModelState.IsValid)
            {
                // The lists are not posted back with the form, so they are reloaded from the local
                // database before the form is shown again.
                model.Organizations = await _context.Organizations.OrderBy(o => o.Name).ToListAsync();
                model.AvailableRoles = FlexRoles.AllRoles.ToList();
                return View(model);
            }

            // The user is looked up only after validation. An invalid form for a user that no
            // longer exists is therefore redisplayed instead of returning 404.
            var user = await _userManager.FindByIdAsync(model.Id);
            if (user == null)
                return NotFound();

            // The server identifies organizations by SyncId. If the local organization cannot be
            // found, Guid.Empty is sent in its place.
            var organization = await _context.Organizations.FindAsync(model.OrganizationId);
            // Because a non-SystemAdmin with an unknown organization already failed validation
            // above, Guid.Empty can only be sent here for a SystemAdmin whose chosen id has no
            // local row.
            var organizationSyncId = organization?.SyncId ?? Guid.Empty;

            // The remote update runs first. The local changes below happen only after the server
            // accepts, so a server rejection leaves local data untouched.
            var (success, error, responseJson) = await CallRemoteAdminAsync(
                "/api/sync/admin/edit-user",
                new
                {
                    userSyncId = user.SyncId,
                    firstName = model.FirstName,
                    lastName = model.LastName,
                    organizationSyncId = organizationSyncId,
                    isActive = model.IsActive,
                    role = model.SelectedRole
                });

            // A rejected update stops here, with the local user, roles and organization left
            // unchanged.
            if (!success)
            {
                TempData["ErrorMessage"] = $"Failed to update user on server: {error}";
                return RedirectToAction(nameof(Index));
            }

            // Mirror locally so UI is consistent immediately; sync will reconcile later
            user.FirstName = model.FirstName;
            user.LastName = model.LastName;
            // OrganizationId is the local id from the form, while the server received the matching
            // SyncId, so both sides point at the same organization.
            user.OrganizationId = model.OrganizationId;
            user.IsActive = model.IsActive;
            // A failed local update is only logged. The server already holds the new values, so
            // the user still sees success.
            var identityResult = await _userManager.UpdateAsync(user);
            if (!identityResult.Succeeded)
            {
                _logger.LogWarning("User {Email} edited on remote but local update failed. Sync will reconcile.", user.Email);
            }

            // Update role
            var currentRoles = await _userManager.GetRolesAsync(user);
            // Only the chosen role is tested. A user who already holds it keeps any other roles
            // too. For example, roles {Admin, User} with User selected leave both in place, while
            // {Admin} with User selected ends as {User}.
            if (!currentRoles.Contains(model.SelectedRole))
            {
                // The results of RemoveFromRolesAsync and AddToRoleAsync are not checked, so a
                // failure in either still reports success.
                await _userManager.RemoveFromRolesAsync(user, currentRoles);
                await _userManager.AddToRoleAsync(user, model.SelectedRole);
                // The old roles are joined with commas for the log, for example "Admin,User" when
                // two were removed.
                _logger.LogInformation("SystemAdmin changed role for {Email} from {OldRole} to {NewRole}", user.Email, string.Join(",", currentRoles), model.SelectedRole);
            }

            TempData["SuccessMessage"] = $"User {user.Email} updated successfully.";
            return RedirectToAction(nameof(Index));
        }

        // POST: SystemAdmin/DeleteUser/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeleteUser(string id)
        {
            // Looking the user up first both yields the SyncId the server needs and turns an
            // unknown id into 404 before anything is sent.
            var user = await _userManager.FindByIdAsync(id);
            if (user == null)
                return NotFound();

            // An admin cannot delete their own account. Ids are compared, and a null current user
            // never matches.
            var currentUser = await _userManager.GetUserAsync(User);
            if (currentUser?.Id == id)
            {
                TempData["ErrorMessage"] = "You cannot delete your own account.";
                return RedirectToAction(nameof(Index));
            }

            // The server deletion comes first. If it fails, nothing local is touched.
            var (success, error, responseJson) = await CallRemoteAdminAsync(
                "/api/sync/admin/delete-user",
                new { userSyncId = user.SyncId });

            if (!success)
            {
                TempData["ErrorMessage"] = $"Failed to delete user on server: {error}";
                return RedirectToAction(nameof(Index));
            }

            // Clean up FK-restricted references before deleting
            // Use IgnoreQueryFilters to bypass any User FK query filters
            var email = user.Email;
            // Job assignments and schedule group memberships reference the user with a restricting
            // foreign key, so they must be removed before the user row. IgnoreQueryFilters ensures
            // rows hidden by global filters are removed too. ExecuteDeleteAsync runs immediately
            // and outside the change tracker.
            await _context.JobAssignments.IgnoreQueryFilters().Where(a => a.UserId == user.Id).ExecuteDeleteAsync();
            await _context.ScheduleGroupMembers.IgnoreQueryFilters().Where(m => m.UserId == user.Id).ExecuteDeleteAsync();

            // If this delete fails, the dependent rows above have already been removed.
            var deleteResult = await _userManager.DeleteAsync(user);
            if (deleteResult.Succeeded)
            {
                _logger.LogInformation("SystemAdmin deleted user {Email} (remote + local)", email);
                TempData["SuccessMessage"] = $"User {email} deleted successfully.";
            }
            else
            {
                _logger.LogWarning("User {Email} deleted on remote but local delete failed. Sync will reconcile.", email);
                // Even when the local delete fails, a success message is shown, because the
                // account no longer exists on the server.
                TempData["SuccessMessage"] = $"User {email} deleted from server. Local sync will complete shortly.";
            }
            return RedirectToAction(nameof(Index));
        }

        // POST: SystemAdmin/ResetPassword/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ResetPassword(string id)
        {
            var user = await _userManager.FindByIdAsync(id);
            if (user == null)
                return NotFound();

            // Generate random password
            var newPassword = GenerateRandomPassword(12);

            // A 12-character password is generated before the call and sent in the request body.
            // The same value is mirrored locally below and handed to the admin once.
            var (success, error, responseJson) = await CallRemoteAdminAsync(
                "/api/sync/admin/reset-password",
                new { userSyncId = user.SyncId, newPassword = newPassword });

            if (!success)
            {
                TempData["ErrorMessage"] = $"Failed to reset password on server: {error}";
                return RedirectToAction(nameof(Index));
            }

            // Mirror the new password locally so the user can log in with it immediately; sync will reconcile later
            var removeResult = await _userManager.RemovePasswordAsync(user);
            // When the local remove fails, the server already uses the new password, so it is
            // still handed to the admin. The old local password remains until sync reconciles it.
            if (!removeResult.Succeeded)
            {
                _logger.LogWarning("Password reset on remote for {Email} but local remove failed. Sync will reconcile.", user.Email);
                TempData["SuccessMessage"] = $"Password reset for {user.Email} on server.";
                TempData["ResetPasswordUser"] = user.Email;
                TempData["ResetPasswordValue"] = newPassword;
                return RedirectToAction(nameof(Index));
            }

            // If the add fails after a successful remove, the local user is left without a
            // password until sync reconciles it.
            var addResult = await _userManager.AddPasswordAsync(user, newPassword);
            if (!addResult.Succeeded)
            {
                _logger.LogWarning("Password reset on remote for {Email} but local add failed. Sync will reconcile.", user.Email);
            }

            _logger.LogInformation("SystemAdmin reset password for user {Email} (remote + local)", user.Email);
            TempData["SuccessMessage"] = $"Password reset for {user.Email}.";
            TempData["ResetPasswordUser"] = user.Email;
            // TempData carries the plaintext password to the next request so the Index page can
            // display it. TempData entries are dropped once they have been read.
            TempData["ResetPasswordValue"] = newPassword;
            return RedirectToAction(nameof(Index));
        }

        /// <summary>
        /// Builds a random password from a cryptographically secure generator. It guarantees at
        /// least one uppercase letter, one lowercase letter, one digit and one symbol from
        /// !@#$%^&amp;*. The length must be at least 4, or the fixed slots index past the end of
        /// the array.
        /// </summary>
        private static string GenerateRandomPassword(int length)
        {
            const string upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            const string lower = "abcdefghijklmnopqrstuvwxyz";
            const string digits = "0123456789";
            const string special = "!@#$%^&*";
            // The pool is the four sets joined: 26 + 26 + 10 + 8 = 70 characters.
            const string all = upper + lower + digits + special;

            // Ensure at least one character from each required category
            var password = new char[length];
            // GetInt32(n) returns a uniform value in [0, n), so each index stays inside its set;
            // for the symbol set, n is 8.
            password[0] = upper[RandomNumberGenerator.GetInt32(upper.Length)];
            password[1] = lower[RandomNumberGenerator.GetInt32(lower.Length)];
            password[2] = digits[RandomNumberGenerator.GetInt32(digits.Length)];
            password[3] = special[RandomNumberGenerator.GetInt32(special.Length)];

            // For a length of 12, positions 4 to 11 take eight characters from the full
            // 70-character pool. These may repeat the categories already guaranteed.
            for (int i = 4; i < length; i++)
            {
                password[i] = all[RandomNumberGenerator.GetInt32(all.Length)];
            }

            // The final shuffle, sorting by random keys, moves the guaranteed characters out of
            // fixed positions, so the password does not always start with uppercase, lowercase,
            // digit, symbol.
            return new string(password.OrderBy(_ => RandomNumberGenerator.GetInt32(int.MaxValue)).ToArray());
        }

        // POST: SystemAdmin/ResetRemoteUserPassword
        // Issues a password reset against a user by SyncId + email; display the new password via the same TempData path
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ResetRemoteUserPassword(Guid userSyncId, string email)
        {
            // An empty GUID or missing email is rejected before any server call.
            if (userSyncId == Guid.Empty || string.IsNullOrEmpty(email))
            {
                TempData["ErrorMessage"] = "Invalid user information.";
                return RedirectToAction(nameof(Index));
            }

            var newPassword = GenerateRandomPassword(12);

            // This variant works from the posted SyncId alone, so it also serves users that exist
            // only on the server. No local lookup or 404 check happens.
            var (success, error, responseJson) = await CallRemoteAdminAsync(
                "/api/sync/admin/reset-password",
                new { userSyncId = userSyncId, newPassword = newPassword });

            if (!success)
            {
                TempData["ErrorMessage"] = $"Failed to reset password on server: {error}";
                return RedirectToAction(nameof(Index));
            }

            // Unlike ResetPassword, no local Identity password is touched, because there may be no
            // local user for this SyncId.
            _logger.LogInformation("SystemAdmin reset password for remote user {Email}", email);
            TempData["SuccessMessage"] = $"Password reset for {email}.";
            TempData["ResetPasswordUser"] = email;
            TempData["ResetPasswordValue"] = newPassword;
            return RedirectToAction(nameof(Index));
        }

        // GET: SystemAdmin/CreateOrganization
        public IActionResult CreateOrganization()
        {
            // The form starts from an empty view model. Nothing is loaded, since creating an
            // organization needs only a name.
            return View(new SystemAdminCreateOrganizationViewModel());
        }

        // POST: SystemAdmin/CreateOrganization
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CreateOrganization(SystemAdminCreateOrganizationViewModel model)
        {
            if (!ModelState.IsValid)
                return View(model);

            // The organization is created only on the server. It appears in the local
            // Organizations table only after sync.
            var (success, error, responseJson) = await CallRemoteAdminAsync(
                "/api/sync/admin/create-organization",
                new { name = model.Name });

            if (!success)
            {
                TempData["ErrorMessage"] = $"Failed to create organization on server: {error}";
                return RedirectToAction(nameof(Index));
            }

            // The name is logged as entered. The new organization's SyncId is not read from the
            // server response.
            _logger.LogInformation("SystemAdmin created organization '{Name}' on remote server", model.Name);
            TempData["SuccessMessage"] = $"Organization '{model.Name}' created on server.";
            return RedirectToAction(nameof(Index));
        }

        // POST: SystemAdmin/GenerateRegistrationKeys
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> GenerateRegistrationKeys(int count = 1)
        {
            // count is clamped to 1–20. For example, 0 becomes 1 and 50 becomes 20, which caps the
            // number of parallel requests below.
            count = Math.Clamp(count, 1, 20);

            // This action repeats the URL and registration checks itself rather than going through
            // CallRemoteAdminAsync. It does not require the admin session: without one, the header
            // is left off.
            var apiBaseUrl = SyncEndpoint.BaseUrl;
            if (string.IsNullOrEmpty(apiBaseUrl))
            {
                TempData["ErrorMessage"] = "Sync API URL not configured.";
                return RedirectToAction(nameof(Index));
            }

            var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();
            if (registrationInfo == null || string.IsNullOrEmpty(registrationInfo.ApiToken))
            {
                TempData["ErrorMessage"] = "Device is not registered. Please register this device first.";
                return RedirectToAction(nameof(Index));
            }

            try
            {
                // The client is built inline here with the same two headers that
                // CreateAdminApiClient would add.
                var adminTokenFromSession = HttpContext.Session.GetString("AdminToken");
                var client = _httpClientFactory.CreateClient("SyncApi");
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", registrationInfo.ApiToken);
                if (!string.IsNullOrEmpty(adminTokenFromSession))
                {
                    client.DefaultRequestHeaders.Add("X-Admin-Token", adminTokenFromSession);
                }

                // Fire requests in parallel
                var tasks = Enumerable.Range(0, count)
                    .Select(_ => client.PostAsJsonAsync($"{apiBaseUrl}/api/sync/admin/create-key", new
                    {
                        organizationId = 0, // 0 = multi-org
                        expiresInDays = 30,
                        maxUses = 1
                    }))
                    .ToList();

                // All requests are awaited together. If any one of them throws, WhenAll rethrows
                // and the catch blocks below report an error, so the page lists no keys from that
                // batch.
                var responses = await Task.WhenAll(tasks);
                var generatedKeys = new List<string>();
                string? lastExpiry = null;

                // Failed or malformed responses are skipped silently. The page reports only the
                // keys that succeeded, and reports an error only when none did.
                foreach (var response in responses)
                {
                    // Each body is read, even for failed responses, though only the successful
                    // ones are parsed.
                    var content = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode)
                    {
                        // Case-insensitive matching lets the camelCase JSON names fill the
                        // PascalCase properties of CreateKeyResponse.
                        var keyData = System.Text.Json.JsonSerializer.Deserialize<CreateKeyResponse>(
                            content,
                            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                        // A 2xx reply counts only when it also reports Success and carries a
                        // non-empty key; anything less is skipped.
                        if (keyData?.Success == true && !string.IsNullOrEmpty(keyData.RegistrationKey))
                        {
                            generatedKeys.Add(keyData.RegistrationKey);
                            // The expiry shown is taken from the first successful key. All keys
                            // are requested with the same 30-day lifetime.
                            lastExpiry ??= keyData.ExpiresAt?.ToString("yyyy-MM-dd HH:mm");
                        }
                    }
                }

                // Reached when every request failed or answered without a usable key. For example,
                // five requests that all return 500 leave the list empty.
                if (generatedKeys.Count == 0)
                {
                    TempData["ErrorMessage"] = "Failed to generate any registration keys.";
                    return RedirectToAction(nameof(Index));
                }

                _logger.LogInformation("Generated {Count} multi-org registration key(s)", generatedKeys.Count);
                // The keys are joined with newlines into one TempData string so the view can show
                // them as a block.
                TempData["GeneratedRegistrationKey"] = string.Join("\n", generatedKeys);
                TempData["GeneratedKeyCount"] = generatedKeys.Count;
                // May be null when no successful reply carried ExpiresAt. Otherwise it is
                // formatted as year-month-day with 24-hour hours and minutes.
                TempData["GeneratedKeyExpires"] = lastExpiry;
                // One key gives the fixed singular sentence. Three keys give "3 registration keys
                // generated successfully."
                TempData["SuccessMessage"] = generatedKeys.Count == 1
                    ? "Registration key generated successfully."
                    : $"{generatedKeys.Count} registration keys generated successfully.";
                return RedirectToAction(nameof(Index));
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "Network error generating registration keys");
                TempData["ErrorMessage"] = "Unable to connect to the sync server. Please check your network connection.";
                return RedirectToAction(nameof(Index));
            }
            catch (Exception ex)
            {
                // Anything else, including a JSON error from a malformed success body, lands here
                // with a generic message. The detail is kept only in the log.
                _logger.LogError(ex, "Unexpected error generating registration keys");
                TempData["ErrorMessage"] = "An unexpected error occurred while generating the registration keys.";
                return RedirectToAction(nameof(Index));
            }
        }

        // POST: SystemAdmin/EmailRegistrationKey
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> EmailRegistrationKey(string registrationKey, string recipientEmail)
        {
            // IsNullOrWhiteSpace rejects blank input, such as a single space, in either field.
            if (string.IsNullOrWhiteSpace(registrationKey) || string.IsNullOrWhiteSpace(recipientEmail))
            {
                TempData["ErrorMessage"] = "Registration key and recipient email are required.";
                // Both errors and results of this action return to the RegistrationKeys page
                // rather than to Index.
                return RedirectToAction(nameof(RegistrationKeys));
            }

            // The key is HTML-encoded before it goes into the message body.
            var emailBody = $@"
            <!DOCTYPE html>
            <html>
            <head>
                <style>
                    body {{ font-family: Arial, sans-serif; line-height: 1.6; color: #333; }}
                    .container {{ max-width: 600px; margin: 0 auto; padding: 20px; }}
                    .header {{ background-color: #0066cc; color: white; padding: 20px; text-align: center; border-radius: 5px 5px 0 0; }}
                    .content {{ background-color: #f9f9f9; padding: 30px; border: 1px solid #ddd; }}
                    .key-box {{ background-color: #fff; border: 2px dashed #0066cc; padding: 15px; text-align: center; font-family: monospace; font-size: 18px; margin: 20px 0; border-radius: 5px; }}
                    .footer {{ margin-top: 20px; padding-top: 15px; border-top: 1px solid #ddd; font-size: 12px; color: #666; }}
                </style>
            </head>
            <body>
                <div class='container'>
                    <div class='header'>
                        <h1>Flex Device Registration</h1>
                    </div>
                    <div class='content'>
                        <p>Hello,</p>
                        <p>You have been provided a device registration key for <strong>Flex Inventory Management</strong>.</p>
                        <p>Use the key below to register your device:</p>
                        <div class='key-box'>{WebUtility.HtmlEncode(registrationKey)}</div>
                        <h3>How to Register</h3>
                        <ol>
                            <li>Open the Flex application on your device</li>
                            <li>Navigate to <strong>Settings &gt; Device Registration</strong></li>
                            <li>Enter the registration key shown above</li>
                            <li>Click <strong>Register</strong></li>
                        </ol>
                        <p><strong>Note:</strong> This key can only be used once and will expire. Please register your device promptly.</p>
                        <div class='footer'>
                            <p>If you have any questions, please contact your system administrator.</p>
                        </div>
                    </div>
                </div>
            </body>
            </html>";

            // The recipient address is used exactly as posted. Nothing here checks it against an
            // organization or a user.
            var emailSent = await _emailService.SendEmailAsync(recipientEmail, "Flex - Your Device Registration Key",
                emailBody);

            if (emailSent)
            {
                TempData["SuccessMessage"] = $"Registration key emailed to {recipientEmail}.";
                _logger.LogInformation("Registration key emailed to {Email}", recipientEmail);
            }
            else
            {
                // A failed send leaves the key unchanged on the server, so the same key can be
                // emailed again.
                TempData["ErrorMessage"] = "Failed to send registration key email. Please try again.";
            }

            return RedirectToAction(nameof(RegistrationKeys));
        }

        // GET: SystemAdmin/Devices
        public async Task<IActionResult> Devices()
        {
            // Local organizations are loaded first so the device list can map OrganizationId to a
            // name. Devices whose organization is not stored locally show "Unknown".
            var organizations = await _context.Organizations
                .OrderBy(o => o.Name)
                .ToListAsync();

            // The view model is filled step by step, and every early return still renders the page
            // with whatever has been set so far. The local organization list is therefore always
            // present.
            var viewModel = new SystemAdminDevicesViewModel
            {
                Organizations = organizations
            };

            var apiBaseUrl = SyncEndpoint.BaseUrl;
            if (string.IsNullOrEmpty(apiBaseUrl))
            {
                // ServerAvailable is set to false only for configuration, registration and network
                // failures. HTTP error replies leave it as it was.
                viewModel.ServerAvailable = false;
                viewModel.ErrorMessage = "Sync API URL not configured.";
                return View(viewModel);
            }

            var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();
            if (registrationInfo == null || string.IsNullOrEmpty(registrationInfo.ApiToken))
            {
                viewModel.ServerAvailable = false;
                viewModel.ErrorMessage = "Device is not registered with the sync server.";
                return View(viewModel);
            }

            try
            {
                // Built inline with the same two headers that CreateAdminApiClient would set.
                var adminTokenFromSession = HttpContext.Session.GetString("AdminToken");
                var client = _httpClientFactory.CreateClient("SyncApi");
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", registrationInfo.ApiToken);
                if (!string.IsNullOrEmpty(adminTokenFromSession))
                {
                    client.DefaultRequestHeaders.Add("X-Admin-Token", adminTokenFromSession);
                }

                var response = await client.GetAsync($"{apiBaseUrl}/api/sync/admin/devices");

                // A 404 is treated as "the server does not offer this endpoint" rather than as a
                // failure. ServerAvailable is left unchanged in that case.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    viewModel.ErrorMessage = "Device management endpoint not yet available on the sync server.";
                    return View(viewModel);
                }

                // The status is interpolated as its enum name, so a 403 shows as "Failed to fetch
                // devices: Forbidden".
                if (!response.IsSuccessStatusCode)
                {
                    viewModel.ErrorMessage = $"Failed to fetch devices: {response.StatusCode}";
                    return View(viewModel);
                }

                var content = await response.Content.ReadAsStringAsync();
                // Case-insensitive matching maps the server's JSON names onto DeviceInfo. A body
                // of JSON null gives a null result, and then no devices are assigned.
                var result = System.Text.Json.JsonSerializer.Deserialize<DeviceListResponse>(content,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (result?.Devices != null)
                {
                    // Each device's OrganizationId is matched against the already-loaded local
                    // organizations with a linear search, so no extra query is made per device.
                    // Null strings become empty strings, and the other fields are copied as they
                    // arrive.
                    viewModel.Devices = result.Devices.Select(d => new RegisteredDeviceViewModel
                    {
                        DeviceId = d.DeviceId ?? string.Empty,
                        DeviceName = d.DeviceName ?? string.Empty,
                        DeviceType = d.DeviceType ?? string.Empty,
                        OrganizationId = d.OrganizationId,
                        OrganizationName = viewModel.Organizations.FirstOrDefault(o => o.Id == d.OrganizationId)?.Name ?? "Unknown",
                        RegisteredAt = d.RegisteredAt,
                        LastSyncAt = d.LastSyncAt,
                        TokenExpires = d.TokenExpires,
                        IsActive = d.IsActive,
                        LastSyncStatus = d.LastSyncStatus,
                        AppVersion = d.AppVersion,
                        LastSuccessfulSyncAt = d.LastSuccessfulSyncAt,
                        LastSyncError = d.LastSyncError,
                        LastSyncSkippedEntities = d.LastSyncSkippedEntities
                    }).ToList();
                }

                return View(viewModel);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "Network error fetching devices");
                viewModel.ServerAvailable = false;
                viewModel.ErrorMessage = "Unable to connect to the sync server.";
                return View(viewModel);
            }
            catch (Exception ex)
            {
                // Unexpected errors, such as malformed JSON, keep ServerAvailable as it was and
                // show a generic message.
                _logger.LogError(ex, "Unexpected error fetching devices");
                viewModel.ErrorMessage = "An unexpected error occurred.";
                return View(viewModel);
            }
        }

        // POST: SystemAdmin/RevokeDevice/{deviceId}
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> RevokeDevice(string deviceId)
        {
            // An empty id is rejected before any configuration check, so nothing is sent for it.
            if (string.IsNullOrEmpty(deviceId))
            {
                TempData["ErrorMessage"] = "Invalid device ID.";
                return RedirectToAction(nameof(Devices));
            }

            var apiBaseUrl = SyncEndpoint.BaseUrl;
            var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();

            // Unlike the other checks, this one does not test ApiToken for emptiness. A registered
            // device with an empty token is still sent, with an empty Bearer value.
            if (string.IsNullOrEmpty(apiBaseUrl) || registrationInfo == null)
            {
                TempData["ErrorMessage"] = "Sync server not configured or device not registered.";
                return RedirectToAction(nameof(Devices));
            }

            try
            {
                var adminTokenFromSession = HttpContext.Session.GetString("AdminToken");
                var client = _httpClientFactory.CreateClient("SyncApi");
                // Built inline with the same headers that CreateAdminApiClient would set.
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", registrationInfo.ApiToken);
                if (!string.IsNullOrEmpty(adminTokenFromSession))
                {
                    client.DefaultRequestHeaders.Add("X-Admin-Token", adminTokenFromSession);
                }

                // deviceId is inserted into the path without escaping, so it is used as supplied.
                var response = await client.PostAsync($"{apiBaseUrl}/api/sync/admin/devices/{deviceId}/revoke", null);

                // Any 404, whatever its cause on the server, produces the message about the
                // endpoint not being available.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    TempData["ErrorMessage"] = "Device revocation endpoint not yet available on the sync server.";
                    return RedirectToAction(nameof(Devices));
                }

                if (!response.IsSuccessStatusCode)
                {
                    // The status appears by its enum name, for example "Failed to revoke device:
                    // Unauthorized".
                    TempData["ErrorMessage"] = $"Failed to revoke device: {response.StatusCode}";
                    return RedirectToAction(nameof(Devices));
                }

                _logger.LogInformation("Revoked device {DeviceId}", deviceId);
                TempData["SuccessMessage"] = "Device access revoked successfully.";
                return RedirectToAction(nameof(Devices));
            }
            catch (Exception ex)
            {
                // The catch is broad: network errors and timeouts alike give one generic message,
                // with the detail kept in the log.
                _logger.LogError(ex, "Error revoking device {DeviceId}", deviceId);
                TempData["ErrorMessage"] = "Failed to revoke device access.";
                return RedirectToAction(nameof(Devices));
            }
        }

        // GET: SystemAdmin/SyncStatus
        public async Task<IActionResult> SyncStatus()
        {
            // Starts from defaults, and IsConnected stays false unless the server returns a usable
            // status body.
            var viewModel = new SyncStatusViewModel();

            var apiBaseUrl = SyncEndpoint.BaseUrl;
            if (string.IsNullOrEmpty(apiBaseUrl))
            {
                viewModel.ErrorMessage = "Sync API URL not configured.";
                return View(viewModel);
            }

            var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();
            if (registrationInfo == null || string.IsNullOrEmpty(registrationInfo.ApiToken))
            {
                viewModel.ErrorMessage = "Device is not registered with the sync server.";
                return View(viewModel);
            }

            try
            {
                // The status call sends only the device Bearer token and never the admin header.
                var client = _httpClientFactory.CreateClient("SyncApi");
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", registrationInfo.ApiToken);

                var response = await client.GetAsync($"{apiBaseUrl}/api/sync/status");

                if (!response.IsSuccessStatusCode)
                {
                    // On failure the body is appended when present. For example, a 401 whose body
                    // reads "expired" shows as "Failed to get sync status: Unauthorized -
                    // expired".
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogWarning("Sync status failed: {StatusCode} - {Content}", response.StatusCode, errorContent);
                    viewModel.ErrorMessage = $"Failed to get sync status: {response.StatusCode}" + (string.IsNullOrEmpty(errorContent) ? "" : $" - {errorContent}");
                    return View(viewModel);
                }

                var content = await response.Content.ReadAsStringAsync();
                var result = System.Text.Json.JsonSerializer.Deserialize<SyncStatusResponse>(content, new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                // A body of JSON null deserializes to null. That leaves IsConnected false, while
                // the pending push count below is still filled in.
                if (result != null)
                {
                    viewModel.IsConnected = true;
                    viewModel.ServerVersion = result.ServerVersion;
                    viewModel.ServerTimeUtc = result.ServerTimeUtc;
                    viewModel.LastLocalSyncUtc = result.DeviceLastSyncUtc;
                    viewModel.PendingPullCount = result.PendingPullCount;
                    // EntityCounts falls back to an empty dictionary, so the view can enumerate it
                    // without a null check.
                    viewModel.EntityCounts = result.EntityCounts ?? new Dictionary<string, int>();
                }

                // The local pending count is computed only after a successful server response. It
                // counts pending rows in just four tables: Customers, Jobs, Items and Invoices.
                viewModel.PendingPushCount = await GetLocalPendingCountAsync();

                return View(viewModel);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "Network error getting sync status");
                viewModel.ErrorMessage = "Unable to connect to the sync server.";
                return View(viewModel);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error getting sync status");
                viewModel.ErrorMessage = "An unexpected error occurred.";
                return View(viewModel);
            }
        }

        /// <summary>
        /// Runs four separate COUNT queries one after another and adds the results; for example, 2
        /// pending customers, 3 pending jobs and no pending items or invoices give 5. IsPendingSync
        /// is tested as stored, and any global query filters on these sets still apply because
        /// IgnoreQueryFilters is not used.
        /// </summary>
        private async Task<int> GetLocalPendingCountAsync()
        {
            var count = 0;
            count += await _context.Customers.CountAsync(c => c.IsPendingSync);
            count += await _context.Jobs.CountAsync(j => j.IsPendingSync);
            count += await _context.Items.CountAsync(i => i.IsPendingSync);
            count += await _context.Invoices.CountAsync(i => i.IsPendingSync);
            return count;
        }

        // GET: SystemAdmin/OrganizationData/5
        // GET: SystemAdmin/OrganizationData - id (local org id) or syncId (remote org)
        public async Task<IActionResult> OrganizationData(int? id, Guid? syncId, string? name)
        {
            // syncId takes precedence over id. A syncId-only request builds the page without
            // touching the local database, and the name comes from the query string (or
            // "Unknown").
            OrganizationDataViewModel viewModel;

            // A syncId equal to Guid.Empty counts as absent. A request carrying that value along
            // with id=5 therefore falls through to the local-id branch.
            if (syncId.HasValue && syncId.Value != Guid.Empty)
            {
                // OrganizationId 0 marks a server-only view with no local row. The name is
                // whatever the caller passed, since it is not looked up anywhere.
                viewModel = new OrganizationDataViewModel
                {
                    OrganizationId = 0,
                    OrganizationName = name ?? "Unknown",
                    OrganizationSyncId = syncId.Value,
                    SyncableTables = GetSyncableTableNames()
                };
                return View(viewModel);
            }
            else if (id.HasValue)
            {
                // FindAsync looks among tracked entities before querying the database, and a
                // missing row becomes a 404.
                var organization = await _context.Organizations.FindAsync(id.Value);
                if (organization == null)
                    return NotFound();

                viewModel = new OrganizationDataViewModel
                {
                    OrganizationId = id.Value,
                    OrganizationName = organization.Name,
                    OrganizationSyncId = organization.SyncId,
                    SyncableTables = GetSyncableTableNames()
                };
                return View(viewModel);
            }

            // Reached when syncId is absent or empty and id is absent.
            return BadRequest("Either id or syncId must be provided.");
        }

        // GET: SystemAdmin/OrganizationTableData
        [HttpGet]
        public async Task<IActionResult> OrganizationTableData(int organizationId, Guid organizationSyncId, string tableName)
        {
            // Every path in this action returns JSON with a success flag that the calling script
            // can test, including configuration and registration failures.
            var apiBaseUrl = SyncEndpoint.BaseUrl;
            if (string.IsNullOrEmpty(apiBaseUrl))
            {
                return Json(new { success = false, error = "Sync API URL not configured." });
            }

            var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();
            if (registrationInfo == null || string.IsNullOrEmpty(registrationInfo.ApiToken))
            {
                return Json(new { success = false, error = "Device is not registered." });
            }

            try
            {
                var client = CreateAdminApiClient(registrationInfo.ApiToken, clientName: "SyncApi");
                // Only tableName is escaped; the Guid prints in its hyphenated form, which needs
                // no escaping. A null tableName makes EscapeDataString throw, and the general
                // catch turns that into the generic error.
                var response = await client.GetAsync($"{apiBaseUrl}/api/sync/admin/table-data?organizationSyncId={organizationSyncId}&tableName={Uri.EscapeDataString(tableName)}");

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    // The raw server body is passed through in the error text after the status
                    // name, so the script sees whatever the server returned.
                    return Json(new { success = false, error = $"API error: {response.StatusCode} - {errorContent}" });
                }

                var content = await response.Content.ReadAsStringAsync();
                // Rows are dictionaries of object, so System.Text.Json fills each cell with a
                // JsonElement. These cells are written back out as they came when the result is
                // returned below.
                var result = System.Text.Json.JsonSerializer.Deserialize<TableDataResponse>(content,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // Missing fields in the server reply become an empty column list, an empty row
                // list and a count of 0, so the client script always receives all three.
                return Json(new
                {
                    success = true,
                    columns = result?.Columns ?? new List<string>(),
                    rows = result?.Rows ?? new List<Dictionary<string, object>>(),
                    totalCount = result?.TotalCount ?? 0
                });
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "Network error fetching table data for {Table}", tableName);
                return Json(new { success = false, error = "Unable to connect to the sync server." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching table data for {Table}", tableName);
                return Json(new { success = false, error = "An unexpected error occurred." });
            }
        }

        // GET: SystemAdmin/LocalOrganizationData/5
        public async Task<IActionResult> LocalOrganizationData(int id)
        {
            // Same lookup as the local branch of OrganizationData, but always by local id and
            // rendered with this action's own view; a missing id gives 404.
            var organization = await _context.Organizations.FindAsync(id);
            if (organization == null)
                return NotFound();

            var viewModel = new OrganizationDataViewModel
            {
                OrganizationId = id,
                OrganizationName = organization.Name,
                OrganizationSyncId = organization.SyncId,
                SyncableTables = GetSyncableTableNames()
            };

            return View(viewModel);
        }

        // POST: SystemAdmin/WipeLocalOrgData
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> WipeLocalOrgData(int organizationId)
        {
            // A missing organization yields a JSON error rather than a 404, matching the JSON
            // replies of the rest of this action.
            var organization = await _context.Organizations.FindAsync(organizationId);
            if (organization == null)
            {
                return Json(new { success = false, error = "Organization not found." });
            }

            // Nothing here opens a transaction, so each statement below commits on its own. An
            // exception partway leaves the tables already processed emptied while later ones keep
            // their rows. The organization row itself is never deleted.
            try
            {
                // Adds up the rows affected across every table. This is the number returned to the
                // caller.
                var totalDeleted = 0;

                // Job child entities
                totalDeleted += await _context.InvoicePayments.Where(x => x.Invoice.OrganizationId == organizationId).ExecuteDeleteAsync();
                // These filters reach the organization through a parent navigation, which becomes
                // a join. Each child table is therefore emptied while its parent rows still exist;
                // once a parent is gone, its orphaned children could no longer be matched to the
                // organization.
                totalDeleted += await _context.InvoiceLineItems.Where(x => x.Invoice.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.InvoiceNotes.Where(x => x.Invoice.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Sales order children go first. For example, an order with 2 shipments and 3
                // items adds 5 to the total here, before the order itself is counted further down.
                totalDeleted += await _context.SalesOrderShipments.Where(x => x.SalesOrder.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.SalesOrderTransfers.Where(x => x.SalesOrder.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.SalesOrderSourceLocations.Where(x => x.SalesOrder.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Matched through the Transfer navigation, so these rows have to go while the
                // transfer rows they belong to still exist.
                totalDeleted += await _context.LocationTransferItems.Where(x => x.Transfer.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.SalesOrderItems.Where(x => x.SalesOrder.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.TransferApprovals.Where(x => x.Transfer.OrganizationId == organizationId).ExecuteDeleteAsync();
                // A transfer points at its current waypoint, so that link is cleared before the waypoints go.
                await _context.LocationTransferLogs.Where(x => x.OrganizationId == organizationId).ExecuteUpdateAsync(s => s.SetProperty(x => x.CurrentWaypointId, (int?)null));
                totalDeleted += await _context.TransferWaypoints.Where(x => x.Transfer.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Pre-inspection items and snapshots sit two hops from the organization, through
                // JobInspection and then Job. They therefore precede both
                // JobEstimatePreInspections and Jobs.
                totalDeleted += await _context.JobEstimatePreInspectionItems.Where(x => x.JobInspection.Job.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.JobEstimatePreInspectionSnapshots.Where(x => x.JobInspection.Job.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Estimate option materials, labors and charges go before JobEstimateOptions. The
                // options are deleted only after the jobs' SelectedOptionId links have been
                // cleared.
                totalDeleted += await _context.JobEstimateOptionMaterials.Where(x => x.EstimateOption.Job.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.JobEstimateOptionLabors.Where(x => x.EstimateOption.Job.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.JobEstimateOptionCharges.Where(x => x.EstimateOption.Job.OrganizationId == organizationId).ExecuteDeleteAsync();

                // Template child entities
                totalDeleted += await _context.TaskTemplateItems.Where(x => x.TaskTemplate.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Task template children go here, well before TaskTemplates is emptied in the
                // template parents group.
                totalDeleted += await _context.TaskTemplateLaborRates.Where(x => x.TaskTemplate.OrganizationId == organizationId).ExecuteDeleteAsync();
                // This is the deepest path in the method: option category, option, property,
                // builder, organization. The next four statements then work upward from this level
                // to the builder's direct children.
                totalDeleted += await _context.TemplateBuilderPropertyOptionCategories.Where(x => x.TemplateBuilderPropertyOption.TemplateBuilderProperty.TemplateBuilder.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.TemplateBuilderPropertyOptions.Where(x => x.TemplateBuilderProperty.TemplateBuilder.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.TemplateBuilderGlobalCategories.Where(x => x.TemplateBuilder.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.TemplateBuilderProperties.Where(x => x.TemplateBuilder.OrganizationId == organizationId).ExecuteDeleteAsync();
                // A calculation can hang off either an item property or a template property. Both
                // paths are checked, each after its own null test, so that references for either
                // kind are caught.
                totalDeleted += await _context.CalculationPropertyReferences.IgnoreQueryFilters().Where(x =>
                    (x.PropertyCalculation.Property != null && x.PropertyCalculation.Property.Item.OrganizationId == organizationId) ||
                    (x.PropertyCalculation.TemplateProperty != null && x.PropertyCalculation.TemplateProperty.ItemTemplate.OrganizationId == organizationId))
                    .ExecuteDeleteAsync();
                // Dependencies are matched through DependentItem, so they are removed while Items
                // still holds those rows.
                totalDeleted += await _context.CalculationDependencies.Where(x => x.DependentItem.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Property calculations are reached through item or template properties; an item property
                // belongs to an item, a bundle template item or a kit item. They go before ItemProperties and
                // before the bundle template and kit items, whose properties cascade with them.
                totalDeleted += await _context.PropertyCalculations.IgnoreQueryFilters().Where(x =>
                    (x.Property != null && x.Property.Item.OrganizationId == organizationId) ||
                    (x.Property != null && x.Property.BundleTemplateItem.BundleTemplate.OrganizationId == organizationId) ||
                    (x.Property != null && x.Property.KitItem.Kit.OrganizationId == organizationId) ||
                    (x.TemplateProperty != null && x.TemplateProperty.ItemTemplate.OrganizationId == organizationId))
                    .ExecuteDeleteAsync();
                // Bundle template items and kit items are removed only after PropertyCalculations,
                // whose filter reaches through them.
                totalDeleted += await _context.BundleTemplateItems.Where(x => x.BundleTemplate.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.KitItems.Where(x => x.Kit.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Query filters are bypassed here, so item property rows that a global filter
                // would hide are removed as well.
                totalDeleted += await _context.ItemProperties.IgnoreQueryFilters().Where(x => x.Item.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.ItemBarcodes.Where(x => x.Item.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.ItemChangeLogs.IgnoreQueryFilters().Where(x => x.Item.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Stock thresholds carry OrganizationId directly, so they need no parent
                // navigation and could go at any point.
                totalDeleted += await _context.ItemStockThresholds.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Template properties, barcodes and similarities are matched through ItemTemplate,
                // which stays until the template parents group.
                totalDeleted += await _context.ItemTemplateProperties.Where(x => x.ItemTemplate.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.ItemTemplateBarcodes.Where(x => x.ItemTemplate.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.ItemTemplateSimilarities.Where(x => x.ItemTemplate.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.TransferTemplateWaypoints.Where(x => x.TransferTemplate.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Template items sit two levels down, through Section and then Template. They go
                // before the sections on the next line and long before
                // EstimatePreInspectionTemplates.
                totalDeleted += await _context.EstimatePreInspectionTemplateItems.Where(x => x.Section.Template.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.EstimatePreInspectionTemplateSections.Where(x => x.Template.OrganizationId == organizationId).ExecuteDeleteAsync();

                // Other children
                totalDeleted += await _context.NotificationDismissals.Where(x => x.Notification.OrganizationId == organizationId).ExecuteDeleteAsync();

                // 2nd-level parent entities (must be deleted before their Job parents)
                totalDeleted += await _context.JobEstimatePreInspections.Where(x => x.Job.OrganizationId == organizationId).ExecuteDeleteAsync();
                // A job points at its selected option, so that link is cleared before the options go.
                await _context.Jobs.Where(x => x.OrganizationId == organizationId).ExecuteUpdateAsync(s => s.SetProperty(x => x.SelectedOptionId, (int?)null));
                // The options can go only after the Jobs update just above has set
                // SelectedOptionId to null on every job of the organization.
                totalDeleted += await _context.JobEstimateOptions.Where(x => x.Job.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Job items, labor items, custom charges and job updates are matched through Job,
                // and all of them are removed before the Jobs delete in the next group.
                totalDeleted += await _context.JobItems.Where(x => x.Job.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.LaborItems.Where(x => x.Job.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.CustomCharges.Where(x => x.Job.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.JobUpdates.Where(x => x.Job.OrganizationId == organizationId).ExecuteDeleteAsync();

                // Transaction parents
                totalDeleted += await _context.Payments.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Invoices follow their payments, line items and notes, all of which were matched
                // through Invoice in the first group.
                totalDeleted += await _context.Invoices.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Transfer logs go after the earlier update cleared their CurrentWaypointId and
                // after the tables matched through Transfer.
                totalDeleted += await _context.LocationTransferLogs.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.SalesOrders.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Action history is matched through its item, so it has to go before Items is
                // deleted.
                totalDeleted += await _context.ActionHistory.Where(x => x.Item.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Jobs are deleted only after every table matched through Job above has been
                // emptied.
                totalDeleted += await _context.Jobs.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();

                // Item/Bundle
                totalDeleted += await _context.Items.IgnoreQueryFilters().Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Items point at the received item, shipment and purchase order they came from, so those follow.
                totalDeleted += await _context.ReceivedItems.Where(x => x.ReceivingSession.PurchaseOrder.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Purchase order items and shipments are matched through PurchaseOrder and go
                // before the PurchaseOrders delete.
                totalDeleted += await _context.PurchaseOrderItems.Where(x => x.PurchaseOrder.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.PurchaseOrderShipments.Where(x => x.PurchaseOrder.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Receiving sessions are matched through their purchase order, and must be deleted
                // before PurchaseOrders on the next line.
                totalDeleted += await _context.ReceivingSessions.Where(x => x.PurchaseOrder.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.PurchaseOrders.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Bundles carry OrganizationId directly and, like Items, have query filters
                // bypassed.
                totalDeleted += await _context.Bundles.IgnoreQueryFilters().Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();

                // Misc data
                totalDeleted += await _context.StockAlerts.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Notifications follow NotificationDismissals, which were matched through
                // Notification in the other-children group.
                totalDeleted += await _context.Notifications.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();

                // Template parents
                totalDeleted += await _context.ItemTemplates.IgnoreQueryFilters().Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                // The template parents come after every child table that was matched through them,
                // for example TransferTemplateWaypoints through TransferTemplate.
                totalDeleted += await _context.TransferTemplates.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.BundleTemplates.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.Kits.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.TaskTemplates.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.ImportJobs.IgnoreQueryFilters().Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.ImportTemplates.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.EstimatePreInspectionTemplates.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Category properties are matched through Category, so they go before
                // ItemCategories in the root group.
                totalDeleted += await _context.CategoryProperties.Where(x => x.Category.OrganizationId == organizationId).ExecuteDeleteAsync();

                // Root parent entities
                totalDeleted += await _context.Locations.IgnoreQueryFilters().Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Customer addresses are matched through Customer and so go just before Customers.
                totalDeleted += await _context.CustomerAddresses.Where(x => x.Customer.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.Customers.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Vendor bundle templates are matched through Vendor and so go just before
                // Vendors.
                totalDeleted += await _context.VendorBundleTemplates.Where(x => x.Vendor.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.Vendors.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                // A template builder and its category point at each other, so the category's link is cleared
                // and the builders go first.
                await _context.ItemCategories.IgnoreQueryFilters().Where(x => x.OrganizationId == organizationId).ExecuteUpdateAsync(s => s.SetProperty(x => x.TemplateBuilderId, (int?)null));
                // Template builders go once the categories no longer point at them, and the
                // categories follow on the next line. Both statements bypass query filters, so
                // hidden rows are included.
                totalDeleted += await _context.TemplateBuilders.IgnoreQueryFilters().Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.ItemCategories.IgnoreQueryFilters().Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.LaborRates.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.PresetProperties.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.ReferenceTables.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();

                // OrganizationSettings and related
                totalDeleted += await _context.LocationTypes.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                // The remaining tables carry OrganizationId directly, so their order among
                // themselves follows only their own links, such as members before groups.
                totalDeleted += await _context.OrganizationSettings.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.OrganizationJobTypes.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.JobStatusDefinitions.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                // These tables are deleted with query filters bypassed, like in DeleteUser, so
                // filtered-out rows do not survive and block later deletes.
                totalDeleted += await _context.JobAssignments.IgnoreQueryFilters().Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.ScheduleGroupMembers.IgnoreQueryFilters().Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                // Schedule groups follow their members, which were removed on the line above.
                totalDeleted += await _context.ScheduleGroups.IgnoreQueryFilters().Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.OrganizationModules.IgnoreQueryFilters().Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.GlobalVariables.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.CustomRoles.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();
                totalDeleted += await _context.HeaderSynonyms.Where(x => x.OrganizationId == organizationId).ExecuteDeleteAsync();

                // The log records only the grand total, not a count per table.
                _logger.LogInformation("Wiped {TotalDeleted} rows of local data for org {OrgName} (ID: {OrgId})", totalDeleted, organization.Name, organizationId);
                // rowsDeleted counts only ExecuteDeleteAsync results; rows changed by the three
                // ExecuteUpdateAsync steps are not included. For example, 3 invoices with 2 line
                // items each contribute 6 + 3 = 9.
                return Json(new { success = true, rowsDeleted = totalDeleted });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error wiping local org data for org {OrgId}", organizationId);
                // The exception message goes back to the caller as it is.
                return Json(new { success = false, error = $"Error: {ex.Message}" });
            }
        }

        // GET: SystemAdmin/CompareOrganizationData/5
        public async Task<IActionResult> CompareOrganizationData(int id)
        {
            // Same lookup and fields as LocalOrganizationData, rendered with the comparison view;
            // a missing id gives 404.
            var organization = await _context.Organizations.FindAsync(id);
            if (organization == null)
                return NotFound();

            var viewModel = new CompareOrganizationDataViewModel
            {
                OrganizationId = id,
                OrganizationName = organization.Name,
                OrganizationSyncId = organization.SyncId,
                SyncableTables = GetSyncableTableNames()
            };

            return View(viewModel);
        }

        /// <summary>
        /// Maps an entity and property name to a readable formula for properties that are computed
        /// and not stored. Unknown pairs get a generic description. The dictionary is rebuilt on
        /// every call.
        /// </summary>
        private static string GetComputedPropertyDescription(string entityName, string propertyName)
        {
            // Both dictionary levels use the default ordinal comparer, so lookups are
            // case-sensitive. ("Invoice", "Total") gives "Subtotal + TaxAmount", while ("invoice",
            // "Total") gets the generic text.
            var descriptions = new Dictionary<string, Dictionary<string, string>>
            {
                ["Job"] = new()
                {
                    ["EstimatedTotal"] = "EstimatedMaterialCost + EstimatedLaborCost",
                    ["ActualTotal"] = "ActualMaterialCost + ActualLaborCost",
                    ["TotalPrice"] = "MaterialPrice + LaborPrice + CustomChargesTotal",
                    ["EstimatedProfit"] = "TotalPrice - EstimatedTotal",
                    ["EstimatedMargin"] = "(EstimatedProfit / TotalPrice) * 100",
                    ["ActualProfit"] = "TotalPrice - ActualTotal",
                    ["ActualMargin"] = "(ActualProfit / TotalPrice) * 100"
                },
                ["JobItem"] = new()
                {
                    ["TotalCost"] = "Quantity * UnitCost",
                    ["TotalPrice"] = "Quantity * UnitPrice * (1 - DiscountPercent / 100)"
                },
                ["LaborItem"] = new()
                {
                    ["CustomerTotal"] = "EstimatedHours * CustomerRate",
                    ["ActualCustomerTotal"] = "ActualHours * CustomerRate",
                    ["TotalEmployeeCost"] = "EmployeeCost * OverheadFactor",
                    ["EstimatedCost"] = "EstimatedHours * TotalEmployeeCost",
                    ["ActualCost"] = "ActualHours * TotalEmployeeCost",
                    ["EstimatedProfit"] = "CustomerTotal - EstimatedCost",
                    ["EstimatedMargin"] = "(EstimatedProfit / CustomerTotal) * 100",
                    ["ActualProfit"] = "ActualCustomerTotal - ActualCost",
                    ["ActualMargin"] = "(ActualProfit / ActualCustomerTotal) * 100"
                },
                ["Item"] = new()
                {
                    ["PropertyDisplayCache"] = "[NotMapped] Runtime cache for property display",
                    ["PrimaryBarcode"] = "Barcodes.FirstOrDefault(b => b.IsPrimary)?.BarcodeValue",
                    ["PrimaryBarcodeType"] = "Barcodes.FirstOrDefault(b => b.IsPrimary)?.Type"
                },
                ["Invoice"] = new()
                {
                    ["TaxAmount"] = "TaxAmountOverride ?? (TaxableSubtotal ?? Subtotal) * (TaxRate / 100)",
                    ["Total"] = "Subtotal + TaxAmount",
                    ["BalanceDue"] = "Total - AmountPaid"
                },
                ["InvoiceLineItem"] = new()
                {
                    ["Total"] = "Quantity * UnitPrice"
                },
                ["LaborRate"] = new()
                {
                    ["TotalEmployeeCost"] = "EmployeeCost * OverheadFactor",
                    ["ProfitMargin"] = "((HourlyRate - TotalEmployeeCost) / HourlyRate) * 100",
                    ["GrossProfit"] = "HourlyRate - TotalEmployeeCost"
                },
                ["TaskTemplate"] = new()
                {
                    ["EstimatedTimeDisplay"] = "Formatted time range string",
                    ["TotalWorkerCount"] = "LaborRates.Sum(lr => lr.WorkerCount)",
                    ["LaborSummary"] = "Formatted labor summary from LaborRates"
                }
            };

            // Both levels must match. A known entity with an unknown property, such as ("Job",
            // "Name"), also falls through to the generic text.
            if (descriptions.TryGetValue(entityName, out var entityDescs) && entityDescs.TryGetValue(propertyName, out var desc))
                return desc;

            return "Computed property (not stored in database)";
        }

        /// <summary>
        /// The tables offered for browsing and comparison. This list is separate from the delete
        /// order in WipeLocalOrgData, and the two are not kept in step by code. For example,
        /// ItemCategoryAssignments appears here but is never wiped there.
        /// </summary>
        private static List<string> GetSyncableTableNames()
        {
            // A new list is built on each call, so a caller can change the returned list without
            // affecting any other. Entries are grouped by feature area rather than in delete
            // order.
            return new List<string>
            {
                "Customers",
                "CustomerAddresses",
                "Vendors",
                "Jobs",
                "JobItems",
                "LaborItems",
                "CustomCharges",
                "JobUpdates",
                "JobEstimateOptions",
                "JobEstimateOptionMaterials",
                "JobEstimateOptionLabors",
                "JobEstimateOptionCharges",
                "EstimatePreInspectionTemplates",
                "EstimatePreInspectionTemplateSections",
                "EstimatePreInspectionTemplateItems",
                "JobEstimatePreInspections",
                "JobEstimatePreInspectionItems",
                "JobEstimatePreInspectionSnapshots",
                "Items",
                "ItemProperties",
                "ItemBarcodes",
                "ItemChangeLogs",
                "ItemTemplates",
                "ItemTemplateProperties",
                "ItemTemplateBarcodes",
                "ItemTemplateSimilarities",
                "ItemStockThresholds",
                "ItemCategories",
                "ItemCategoryAssignments",
                "ItemTemplateCategoryAssignments",
                "Locations",
                "LocationTypes",
                "LocationTransferLogs",
                "LocationTransferItems",
                "TransferApprovals",
                "TransferWaypoints",
                "TransferTemplates",
                "TransferTemplateWaypoints",
                "Invoices",
                "InvoiceLineItems",
                "InvoiceNotes",
                "InvoicePayments",
                "Payments",
                "SalesOrders",
                "SalesOrderItems",
                "SalesOrderTransfers",
                "SalesOrderShipments",
                "SalesOrderSourceLocations",
                "PurchaseOrders",
                "PurchaseOrderItems",
                "PurchaseOrderShipments",
                "ReceivingSessions",
                "ReceivedItems",
                "Bundles",
                "BundleTemplates",
                "BundleTemplateItems",
                "Kits",
                "KitItems",
                "TemplateBuilders",
                "TemplateBuilderProperties",
                "TemplateBuilderPropertyOptions",
                "TemplateBuilderPropertyOptionCategories",
                "TemplateBuilderGlobalCategories",
                "LaborRates",
                "TaskTemplates",
                "TaskTemplateItems",
                "TaskTemplateLaborRates",
                "CategoryProperties",
                "PropertyCalculations",
                "CalculationPropertyReferences",
                "CalculationDependencies",
                "PresetProperties",
                "ImportJobs",
                "ImportTemplates",
                "HeaderSynonyms",
                "OrganizationSettings",
                "OrganizationJobTypes",
                "JobStatusDefinitions",
                "GlobalVariables",
                "CustomRoles",
                "OrganizationModules",
                "ScheduleGroups",
                "ScheduleGroupMembers",
                "JobAssignments",
                "Notifications",
                "NotificationDismissals",
                "StockAlerts",
                "ActionHistory",
                "VendorBundleTemplates",
                "ReferenceTables",
            };
        }

        // GET: SystemAdmin/GetRemoteUsers
        [HttpGet]
        public async Task<IActionResult> GetRemoteUsers()
        {
            // Returns JSON in every case. When the server cannot be reached or read, success is
            // false and an error string is included.
            var apiBaseUrl = SyncEndpoint.BaseUrl;
            if (string.IsNullOrEmpty(apiBaseUrl))
            {
                return Json(new { success = false, error = "Sync API URL not configured." });
            }

            var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();
            if (registrationInfo == null || string.IsNullOrEmpty(registrationInfo.ApiToken))
            {
                return Json(new { success = false, error = "Device is not registered." });
            }

            try
            {
                // Uses the shared client builder, so the admin header is added when the session
                // holds a token. Unlike CallRemoteAdminAsync, a missing session is not checked
                // first.
                var client = CreateAdminApiClient(registrationInfo.ApiToken, clientName: "SyncApi");
                var response = await client.GetAsync($"{apiBaseUrl}/api/sync/admin/users");

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    // The error body is read but not included, so the caller sees only the status
                    // code.
                    return Json(new { success = false, error = $"API error: {response.StatusCode}" });
                }

                var content = await response.Content.ReadAsStringAsync();
                var result = System.Text.Json.JsonSerializer.Deserialize<RemoteUsersResponse>(content,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // A JSON null body or a missing users field yields an empty list with success
                // true, so the script can render an empty table.
                return Json(new { success = true, users = result?.Users ?? new List<RemoteUserInfo>() });
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "Network error fetching remote users");
                return Json(new { success = false, error = "Unable to connect to the sync server." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching remote users");
                return Json(new { success = false, error = "An unexpected error occurred." });
            }
        }

        // GET: SystemAdmin/GetRemoteOrganizations
        [HttpGet]
        public async Task<IActionResult> GetRemoteOrganizations()
        {
            // Calls the same server endpoint as FetchRemoteOrganizationsAsync, but uses typed
            // deserialization, keeps the server's order and includes UserCount. Failures are
            // reported as JSON rather than as null.
            var apiBaseUrl = SyncEndpoint.BaseUrl;
            if (string.IsNullOrEmpty(apiBaseUrl))
            {
                return Json(new { success = false, error = "Sync API URL not configured." });
            }

            var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();
            if (registrationInfo == null || string.IsNullOrEmpty(registrationInfo.ApiToken))
            {
                return Json(new { success = false, error = "Device is not registered." });
            }

            try
            {
                var client = CreateAdminApiClient(registrationInfo.ApiToken, clientName: "SyncApi");
                var response = await client.GetAsync($"{apiBaseUrl}/api/sync/admin/organizations");

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    // Only the status name is returned to the caller, for example "API error:
                    // Unauthorized".
                    return Json(new { success = false, error = $"API error: {response.StatusCode}" });
                }

                var content = await response.Content.ReadAsStringAsync();
                var result = System.Text.Json.JsonSerializer.Deserialize<RemoteOrganizationsResponse>(content,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                return Json(new { success = true, organizations = result?.Organizations ?? new List<RemoteOrganizationInfo>() });
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "Network error fetching remote organizations");
                return Json(new { success = false, error = "Unable to connect to the sync server." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching remote organizations");
                return Json(new { success = false, error = "An unexpected error occurred." });
            }
        }

        // GET: SystemAdmin/AppUpdates
        public async Task<IActionResult> AppUpdates()
        {
            var apiBaseUrl = SyncEndpoint.BaseUrl;
            var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();

            // Counts as "connected" when a URL and registration info exist, without checking the
            // token. CurrentVersion comes from the assembly's informational version, or "unknown".
            var model = new AppUpdatesViewModel
            {
                IsConnected = !string.IsNullOrEmpty(apiBaseUrl) && registrationInfo != null,
                CurrentVersion = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown"
            };

            // The null test repeats what IsConnected already implies. It lets nullable flow
            // analysis treat registrationInfo as non-null inside the block.
            if (model.IsConnected && registrationInfo != null)
            {
                try
                {
                    // The token is not checked for emptiness here, so a registration with an empty
                    // token still makes both calls.
                    var client = CreateAdminApiClient(registrationInfo.ApiToken, clientName: "SyncApi");

                    // Fetch updates list
                    var updatesResponse = await client.GetAsync($"{apiBaseUrl}/api/sync/updates/list");
                    // The update list and the device status list are fetched independently. A
                    // failing status on either one leaves that part empty without setting Error.
                    if (updatesResponse.IsSuccessStatusCode)
                    {
                        var updatesContent = await updatesResponse.Content.ReadAsStringAsync();
                        var updatesData = System.Text.Json.JsonSerializer.Deserialize<UpdatesListResponse>(updatesContent,
                            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        model.Updates = updatesData?.Updates ?? new List<AppUpdateInfo>();
                        // LatestVersion stays null when the reply omits it.
                        model.LatestVersion = updatesData?.LatestVersion;
                    }

                    // Fetch device statuses
                    var statusResponse = await client.GetAsync($"{apiBaseUrl}/api/sync/updates/devices");
                    if (statusResponse.IsSuccessStatusCode)
                    {
                        var statusContent = await statusResponse.Content.ReadAsStringAsync();
                        var statusData = System.Text.Json.JsonSerializer.Deserialize<DevicesStatusResponse>(statusContent,
                            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        model.DeviceStatuses = statusData?.Devices ?? new List<DeviceUpdateStatusInfo>();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to fetch update info from remote");
                    // Only exceptions set Error, and the message includes the exception text. Any
                    // update list already read before the exception stays in the model.
                    model.Error = "Failed to connect to remote server: " + ex.Message;
                }
            }

            // The legacy list goes to the view through ViewBag rather than the typed model, as
            // trimmed strings.
            ViewBag.LegacyUpdateServers = LegacyUpdateServers();
            return View(model);
        }

        /// <summary>
        /// Resolved upload/push targets in order: the primary server first, then any legacy update servers.
        /// </summary>
        private List<(string Name, string Url)> GetUpdateTargets(bool includeLegacy)
        {
            // Shortens a URL to its host for messages. Anything that does not parse as an absolute
            // URL, including an empty base URL, is shown as given.
            static string NameOf(string url)
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return url;
                return u.Host;
            }

            // The primary server is always first, even when SyncEndpoint.BaseUrl is empty; each
            // caller checks the URL before asking for targets.
            var targets = new List<(string Name, string Url)>
            {
                (NameOf(SyncEndpoint.BaseUrl), SyncEndpoint.BaseUrl)
            };

            if (!includeLegacy) return targets;

            // A missing section binds to null and becomes an empty array, so no legacy servers are
            // added.
            var legacy = _configuration.GetSection("Sync:LegacyUpdateServers").Get<string[]>() ?? Array.Empty<string>();
            foreach (var raw in legacy)
            {
                // Whitespace and trailing slashes are removed, so " x/ " becomes "x". Paths that
                // begin with a slash can then be appended directly.
                var url = raw?.Trim().TrimEnd('/');
                if (string.IsNullOrWhiteSpace(url)) continue;
                // Duplicates are skipped by a case-insensitive match against every target so far.
                // The primary URL is compared as stored, without the trimming applied to legacy
                // entries.
                if (targets.Any(t => string.Equals(t.Url, url, StringComparison.OrdinalIgnoreCase))) continue;
                targets.Add((NameOf(url), url));
            }

            return targets;
        }

        /// <summary>
        /// Applies the same trimming as GetUpdateTargets but does not remove duplicates of the
        /// primary server, so the list shown can include it.
        /// </summary>
        private string[] LegacyUpdateServers() =>
            (_configuration.GetSection("Sync:LegacyUpdateServers").Get<string[]>() ?? Array.Empty<string>())
                .Where(u => !string.IsNullOrWhiteSpace(u))
                .Select(u => u.Trim().TrimEnd('/'))
                .ToArray();

        // POST: SystemAdmin/UploadUpdate
        [HttpPost]
        [ValidateAntiForgeryToken]
        [RequestSizeLimit(200_000_000)] // 200MB max
        [RequestFormLimits(MultipartBodyLengthLimit = 200_000_000)]
        public async Task<IActionResult> UploadUpdate(IFormFile? installerFile, string releaseNotes, bool isMandatory = false, bool includeLegacy = false)
        {
            // A missing file and an empty one are treated alike. This action and its siblings use
            // the TempData keys Error and Success, unlike the user actions, which use ErrorMessage
            // and SuccessMessage.
            if (installerFile == null || installerFile.Length == 0)
            {
                TempData["Error"] = "Please select an installer file to upload.";
                return RedirectToAction(nameof(AppUpdates));
            }

            var apiBaseUrl = SyncEndpoint.BaseUrl;
            var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();

            // Only the base URL and the registration record are checked here; an empty API token
            // is still sent.
            if (string.IsNullOrEmpty(apiBaseUrl) || registrationInfo == null)
            {
                TempData["Error"] = "Not connected to remote server.";
                return RedirectToAction(nameof(AppUpdates));
            }

            try
            {
                var client = CreateAdminApiClient(registrationInfo.ApiToken, clientName: "SyncApi");

                // Parse version from filename: FlexSetup_{version}.exe
                var fileName = installerFile.FileName;
                string version = "";
                // The version is taken from the file name. "FlexSetup_1.4.2+abc.exe" yields
                // "1.4.2": 10 characters are dropped for the prefix and 4 for ".exe", then
                // everything from '+' onward is removed. A '+' in the first position is kept.
                if (fileName.StartsWith("FlexSetup_") && fileName.EndsWith(".exe"))
                {
                    version = fileName.Substring(10, fileName.Length - 10 - 4);
                    // Remove build metadata (e.g., +hash)
                    var plusIndex = version.IndexOf('+');
                    if (plusIndex > 0) version = version.Substring(0, plusIndex);
                }
                else
                {
                    // Any other name stops the upload before the file is read. The prefix and
                    // suffix tests are case-sensitive, so names such as "flexsetup_1.0.exe" or
                    // "FlexSetup_1.0.EXE" are rejected.
                    TempData["Error"] = "Invalid installer filename. Expected format: FlexSetup_x.x.x.exe";
                    return RedirectToAction(nameof(AppUpdates));
                }

                // Spool the upload to a temp file once, then replay it to each target. StreamContent is single-use,
                // so one consumed by the first target would arrive empty at the rest.
                var tempPath = Path.GetTempFileName();
                // Target names are collected into ok and failed lists, so a single message can
                // cover every server.
                var ok = new List<string>();
                var failed = new List<string>();
                try
                {
                    // The buffer is disposed before the loop, so the file is fully flushed and
                    // closed before each target reopens it for reading.
                    await using (var buffer = System.IO.File.Create(tempPath))
                        await installerFile.CopyToAsync(buffer);

                    // Each target gets its own multipart content and file stream. One target
                    // failing is recorded and does not stop the others.
                    foreach (var target in GetUpdateTargets(includeLegacy))
                    {
                        try
                        {
                            using var content = new MultipartFormDataContent();

                            // A fresh read stream starts each upload at the beginning of the file.
                            await using var stream = System.IO.File.OpenRead(tempPath);
                            using var streamContent = new StreamContent(stream);
                            // The form field names are installer, version, releaseNotes and
                            // isMandatory. The installer part keeps the uploaded file's original
                            // name.
                            content.Add(streamContent, "installer", installerFile.FileName);
                            content.Add(new StringContent(version), "version");
                            // Null release notes are sent as an empty string.
                            content.Add(new StringContent(releaseNotes ?? ""), "releaseNotes");
                            // The flag is sent as lowercase "true" or "false".
                            content.Add(new StringContent(isMandatory.ToString().ToLower()), "isMandatory");

                            // The same client, and so the same device token and admin token, is
                            // used for every target, including legacy servers.
                            var response = await client.PostAsync($"{target.Url}/api/sync/updates/upload", content);
                            if (response.IsSuccessStatusCode)
                            {
                                ok.Add(target.Name);
                            }
                            else
                            {
                                // The failure text is chosen in steps. A JSON body with a string
                                // error field gives that text. Any other non-empty body, JSON or
                                // not, is used whole. An empty body keeps text such as "HTTP 500".
                                var error = await response.Content.ReadAsStringAsync();
                                var msg = $"HTTP {(int)response.StatusCode}";
                                if (!string.IsNullOrWhiteSpace(error))
                                {
                                    try { var errorData = JsonSerializer.Deserialize<JsonElement>(error); msg = errorData.TryGetProperty("error", out var errorProp) ? errorProp.GetString() ?? error : error; }
                                    catch { msg = error; }
                                }
                                failed.Add($"{target.Name}: {msg}");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions for one target, such as a refused connection, are logged
                            // and recorded with their message, and the loop moves on to the next
                            // target.
                            _logger.LogError(ex, "Failed to upload update to {Target}", target.Url);
                            failed.Add($"{target.Name}: {ex.Message}");
                        }
                    }
                }
                finally
                {
                    // The temp file is removed whatever happened. A failed delete is ignored, so
                    // it cannot replace the real outcome.
                    try { System.IO.File.Delete(tempPath); } catch { }
                }

                // Success is reported only when every target accepted the upload. Otherwise the
                // error lists the failures together with any targets that did succeed.
                if (failed.Count == 0)
                    TempData["Success"] = $"Version {version} uploaded to {string.Join(" and ", ok)}.";
                else
                    TempData["Error"] = $"Upload failed on {string.Join("; ", failed)}" +
                        (ok.Count > 0 ? $" (succeeded on {string.Join(", ", ok)})" : "");
            }
            catch (Exception ex)
            {
                // The outer catch covers failures around the loop, such as creating the temp file
                // or copying the upload into it.
                _logger.LogError(ex, "Failed to upload update");
                TempData["Error"] = "Upload failed: " + ex.Message;
            }

            return RedirectToAction(nameof(AppUpdates));
        }

        // POST: SystemAdmin/PushUpdate
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> PushUpdate(string version, bool includeLegacy = false)
        {
            var apiBaseUrl = SyncEndpoint.BaseUrl;
            var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();

            // As with uploads, only the base URL and the registration record are checked, not the
            // token.
            if (string.IsNullOrEmpty(apiBaseUrl) || registrationInfo == null)
            {
                TempData["Error"] = "Not connected to remote server.";
                return RedirectToAction(nameof(AppUpdates));
            }

            try
            {
                var client = CreateAdminApiClient(registrationInfo.ApiToken, clientName: "SyncApi");
                // The body is serialized once and wrapped in a new StringContent for each target,
                // because a content instance is disposed after each send.
                var json = JsonSerializer.Serialize(new { version }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

                var ok = new List<string>();
                var failed = new List<string>();
                // Targets are tried one at a time in order, primary first. Each failure is
                // recorded without stopping the rest.
                foreach (var target in GetUpdateTargets(includeLegacy))
                {
                    try
                    {
                        using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                        var response = await client.PostAsync($"{target.Url}/api/sync/updates/push", content);
                        if (response.IsSuccessStatusCode)
                        {
                            ok.Add(target.Name);
                        }
                        else
                        {
                            var body = await response.Content.ReadAsStringAsync();
                            var msg = $"HTTP {(int)response.StatusCode}";
                            // A JSON "error" field replaces the status-code message when one is
                            // present. A non-JSON body keeps "HTTP n".
                            try { msg = JsonSerializer.Deserialize<JsonElement>(body).TryGetProperty("error", out var e) ? e.GetString() ?? msg : msg; }
                            catch { }
                            failed.Add($"{target.Name}: {msg}");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to push update via {Target}", target.Url);
                        failed.Add($"{target.Name}: {ex.Message}");
                    }
                }

                if (failed.Count == 0)
                    TempData["Success"] = $"Update notification sent to devices on {string.Join(" and ", ok)}.";
                else
                    TempData["Error"] = $"Failed to push update on {string.Join("; ", failed)}" +
                        (ok.Count > 0 ? $" (sent on {string.Join(", ", ok)})" : "");
            }
            catch (Exception ex)
            {
                // Reached only for failures outside the per-target loop, such as building the
                // client or serializing the body.
                _logger.LogError(ex, "Failed to push update");
                TempData["Error"] = "Failed to push update: " + ex.Message;
            }

            return RedirectToAction(nameof(AppUpdates));
        }

        // POST: SystemAdmin/SetLatestVersion
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> SetLatestVersion(string version)
        {
            var apiBaseUrl = SyncEndpoint.BaseUrl;
            var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();

            // This action answers with JSON rather than a redirect, including for this
            // configuration failure.
            if (string.IsNullOrEmpty(apiBaseUrl) || registrationInfo == null)
            {
                return Json(new { success = false, error = "Not connected to remote server." });
            }

            try
            {
                var client = CreateAdminApiClient(registrationInfo.ApiToken, clientName: "SyncApi");

                var failed = new List<string>();
                // Setting the latest version always includes the legacy servers. Unlike the loops
                // above, there is no catch per target, so one network exception aborts the rest
                // and returns only that message.
                foreach (var target in GetUpdateTargets(true))
                {
                    // The version goes into the query string, escaped. A null version makes
                    // EscapeDataString throw, and the catch returns that exception's message.
                    var response = await client.PostAsync($"{target.Url}/api/sync/updates/set-latest?version={Uri.EscapeDataString(version)}", null);
                    // A failed target contributes its raw response body after its name. With an
                    // empty body, the entry is just the name followed by a colon.
                    if (!response.IsSuccessStatusCode)
                        failed.Add($"{target.Name}: {await response.Content.ReadAsStringAsync()}");
                }

                // Failures are joined with "; ", one entry per server that rejected the call.
                return failed.Count == 0 ? Json(new { success = true }) : Json(new { success = false, error = string.Join("; ", failed) });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, error = ex.Message });
            }
        }

        // ViewModels for update management
        public class AppUpdatesViewModel
        {
            /// <summary>
            /// True when a base URL and a registration record exist. It says nothing about whether
            /// the server actually answered.
            /// </summary>
            public bool IsConnected { get; set; }
            public string? LatestVersion { get; set; }
            /// <summary>
            /// Filled from the running assembly's informational version, or "unknown" when it has
            /// none.
            /// </summary>
            public string CurrentVersion { get; set; } = "";
            /// <summary>
            /// Set only when fetching update data threw; HTTP error statuses leave it null.
            /// </summary>
            public string? Error { get; set; }
            /// <summary>
            /// Both lists start empty, so the view can list them even when the server calls failed.
            /// </summary>
            public List<AppUpdateInfo> Updates { get; set; } = new();
            public List<DeviceUpdateStatusInfo> DeviceStatuses { get; set; } = new();
        }

        /// <summary>
        /// Shape of the updates-list reply, read by case-insensitive property names.
        /// </summary>
        public class UpdatesListResponse
        {
            public List<AppUpdateInfo>? Updates { get; set; }
            public string? LatestVersion { get; set; }
        }

        /// <summary>
        /// Describes one uploaded installer. Fields are filled from the server's JSON by
        /// case-insensitive name, and any the server omits keep their defaults, such as empty
        /// strings.
        /// </summary>
        public class AppUpdateInfo
        {
            public int Id { get; set; }
            public string Version { get; set; } = "";
            public string FileName { get; set; } = "";
            public long FileSize { get; set; }
            public string FileHash { get; set; } = "";
            public string? ReleaseNotes { get; set; }
            public bool IsMandatory { get; set; }
            public bool IsLatest { get; set; }
            public DateTime UploadedAt { get; set; }
            public string? UploadedBy { get; set; }
        }

        public class DevicesStatusResponse
        {
            public List<DeviceUpdateStatusInfo>? Devices { get; set; }
        }

        /// <summary>
        /// DeviceId is a Guid here, while the device list's DeviceInfo carries its id as a string.
        /// </summary>
        public class DeviceUpdateStatusInfo
        {
            public Guid DeviceId { get; set; }
            public string DeviceName { get; set; }
            public string? OrganizationName { get; set; }
            public string? CurrentVersion { get; set; }
            public string? TargetVersion { get; set; }
            /// <summary>
            /// Defaults to "none" when the server leaves the field out.
            /// </summary>
            public string UpdateStatus { get; set; } = "none";
            public DateTime? LastCheckAt { get; set; }
            public DateTime? UpdateStartedAt { get; set; }
            public DateTime? UpdateCompletedAt { get; set; }
            public string? ErrorMessage { get; set; }
        }

        // GET: SystemAdmin/RegistrationKeys
        public async Task<IActionResult> RegistrationKeys()
        {
            var apiBaseUrl = SyncEndpoint.BaseUrl;
            var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();

            // As in AppUpdates, connected means a URL and a registration record exist; the token
            // itself is not checked.
            var model = new RegistrationKeysViewModel
            {
                IsConnected = !string.IsNullOrEmpty(apiBaseUrl) && registrationInfo != null
            };

            // The null test lets nullable flow analysis treat registrationInfo as non-null below.
            if (!model.IsConnected || registrationInfo == null)
            {
                model.Error = "Not connected to remote server. Please register this device first.";
                return View(model);
            }

            try
            {
                var client = CreateAdminApiClient(registrationInfo.ApiToken, clientName: "SyncApi");
                var response = await client.GetAsync($"{apiBaseUrl}/api/sync/admin/list-keys");
                // The body is read before the status check so it can be logged on failure.
                var content = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // The full body goes to the log, while the page shows only the status name.
                    _logger.LogError("Failed to fetch registration keys: {StatusCode} - {Content}", response.StatusCode, content);
                    model.Error = $"Failed to fetch registration keys: {response.StatusCode}";
                    return View(model);
                }

                // A malformed body throws here and is reported by the general catch, together with
                // the exception text.
                var result = System.Text.Json.JsonSerializer.Deserialize<ListKeysResponse>(content,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // Keys are shown only when the server reports Success and sends a list. Otherwise
                // the page shows an empty list with no error.
                if (result?.Success == true && result.Keys != null)
                {
                    model.Keys = result.Keys;
                }
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "Network error fetching registration keys");
                model.Error = "Unable to connect to the sync server.";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error fetching registration keys");
                // Unlike most actions here, the exception message is shown to the admin.
                model.Error = "An unexpected error occurred: " + ex.Message;
            }

            return View(model);
        }

        // POST: SystemAdmin/RevokeKey
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> RevokeKey(int keyId)
        {
            var apiBaseUrl = SyncEndpoint.BaseUrl;
            var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();

            // Like the other key actions, this check does not reject an empty API token.
            if (string.IsNullOrEmpty(apiBaseUrl) || registrationInfo == null)
            {
                TempData["ErrorMessage"] = "Not connected to remote server.";
                return RedirectToAction(nameof(RegistrationKeys));
            }

            try
            {
                var client = CreateAdminApiClient(registrationInfo.ApiToken, clientName: "SyncApi");
                // PostAsJsonAsync uses the web serializer defaults, which write camelCase names.
                // keyId is already camelCase, so the JSON key is exactly keyId.
                var response = await client.PostAsJsonAsync($"{apiBaseUrl}/api/sync/admin/revoke-key", new { keyId = keyId });

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation("Revoked registration key {KeyId}", keyId);
                    TempData["SuccessMessage"] = "Registration key revoked successfully.";
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogWarning("Failed to revoke key {KeyId}: {StatusCode} - {Content}", keyId, response.StatusCode, errorContent);
                    TempData["ErrorMessage"] = $"Failed to revoke key: {response.StatusCode}";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error revoking registration key {KeyId}", keyId);
                TempData["ErrorMessage"] = "An error occurred while revoking the key.";
            }

            return RedirectToAction(nameof(RegistrationKeys));
        }

        // POST: SystemAdmin/DeleteKey/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeleteKey(int keyId)
        {
            var apiBaseUrl = SyncEndpoint.BaseUrl;
            var registrationInfo = _deviceRegistrationService.GetRegistrationInfo();

            if (string.IsNullOrEmpty(apiBaseUrl) || registrationInfo == null)
            {
                TempData["ErrorMessage"] = "Not connected to remote server.";
                return RedirectToAction(nameof(RegistrationKeys));
            }

            try
            {
                var client = CreateAdminApiClient(registrationInfo.ApiToken, clientName: "SyncApi");
                // keyId is an int, so it can go straight into the path without escaping.
                var response = await client.DeleteAsync($"{apiBaseUrl}/api/sync/admin/delete-key/{keyId}");

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation("Deleted registration key {KeyId}", keyId);
                    TempData["SuccessMessage"] = "Registration key deleted successfully.";
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogWarning("Failed to delete key {KeyId}: {StatusCode} - {Content}", keyId, response.StatusCode, errorContent);
                    // Only the status name reaches the admin; the server's body is kept in the
                    // log.
                    TempData["ErrorMessage"] = $"Failed to delete key: {response.StatusCode}";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting registration key {KeyId}", keyId);
                TempData["ErrorMessage"] = "An error occurred while deleting the key.";
            }

            return RedirectToAction(nameof(RegistrationKeys));
        }

        public class RegistrationKeysViewModel
        {
            /// <summary>
            /// Set from the presence of a URL and a registration record only.
            /// </summary>
            public bool IsConnected { get; set; }
            public string? Error { get; set; }
            /// <summary>
            /// Empty by default, so a failed fetch renders an empty table.
            /// </summary>
            public List<RegistrationKeyInfo> Keys { get; set; } = new();
        }

        /// <summary>
        /// Reply of the list-keys call; Keys is used only when Success is true.
        /// </summary>
        private class ListKeysResponse
        {
            public bool Success { get; set; }
            public List<RegistrationKeyInfo>? Keys { get; set; }
        }

        /// <summary>
        /// One registration key as listed by the server. OrganizationId is nullable here, while the
        /// keys made by GenerateRegistrationKeys are requested with organizationId 0.
        /// </summary>
        public class RegistrationKeyInfo
        {
            public int Id { get; set; }
            public string Key { get; set; } = "";
            public int? OrganizationId { get; set; }
            public DateTime CreatedUtc { get; set; }
            public DateTime ExpiresUtc { get; set; }
            /// <summary>
            /// MaxUses and UsedCount come from the server as sent. Keys requested by this
            /// controller ask for MaxUses 1.
            /// </summary>
            public int MaxUses { get; set; }
            public int UsedCount { get; set; }
            public bool IsActive { get; set; }
            public bool IsExpired { get; set; }
            public bool IsFullyUsed { get; set; }
        }

        /// <summary>
        /// Reply of create-key. A key is listed only when Success is true and RegistrationKey is
        /// non-empty, and ExpiresAt supplies the expiry shown.
        /// </summary>
        private class CreateKeyResponse
        {
            public bool Success { get; set; }
            public string? RegistrationKey { get; set; }
            public DateTime? ExpiresAt { get; set; }
            public string? Error { get; set; }
        }

        private class WipeOrgDataResponse
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public int RowsDeleted { get; set; }
        }

        /// <summary>
        /// Wrapper for the devices list. A reply without devices leaves the page's device list
        /// unassigned.
        /// </summary>
        private class DeviceListResponse
        {
            public List<DeviceInfo>? Devices { get; set; }
        }

        private class DeviceInfo
        {
            public string? DeviceId { get; set; }
            public string? DeviceName { get; set; }
            public string? DeviceType { get; set; }
            /// <summary>
            /// Matched against local organization Id values to find a display name; no match shows
            /// "Unknown".
            /// </summary>
            public int OrganizationId { get; set; }
            public DateTime RegisteredAt { get; set; }
            public DateTime? LastSyncAt { get; set; }
            public DateTime? TokenExpires { get; set; }
            public bool IsActive { get; set; }
            public string? LastSyncStatus { get; set; }
            public string? AppVersion { get; set; }
            public DateTime? LastSuccessfulSyncAt { get; set; }
            public string? LastSyncError { get; set; }
            public int LastSyncSkippedEntities { get; set; }
        }

        /// <summary>
        /// Status reply, read case-insensitively. PendingPullCount is 0 when the field is absent.
        /// </summary>
        private class SyncStatusResponse
        {
            public DateTime? ServerTimeUtc { get; set; }
            public string? ServerVersion { get; set; }
            public DateTime? DeviceLastSyncUtc { get; set; }
            public int PendingPullCount { get; set; }
            /// <summary>
            /// Null when the server omits it; the action then substitutes an empty dictionary.
            /// </summary>
            public Dictionary<string, int>? EntityCounts { get; set; }
        }

        /// <summary>
        /// Shape of the table-data reply. TotalCount is 0 when absent, and the action replaces null
        /// lists with empty ones.
        /// </summary>
        private class TableDataResponse
        {
            public List<string>? Columns { get; set; }
            public List<Dictionary<string, object>>? Rows { get; set; }
            public int TotalCount { get; set; }
        }

        private class RemoteUsersResponse
        {
            public List<RemoteUserInfo>? Users { get; set; }
        }

        /// <summary>
        /// One user as the server lists them. It is handed to the calling script as JSON without
        /// any mapping.
        /// </summary>
        private class RemoteUserInfo
        {
            public string Id { get; set; } = "";
            public string Email { get; set; } = "";
            public string FirstName { get; set; } = "";
            public string LastName { get; set; } = "";
            public Guid OrganizationSyncId { get; set; }
            public string OrganizationName { get; set; } = "";
            public Guid SyncId { get; set; }
            public bool IsActive { get; set; }
            /// <summary>
            /// Starts empty, so a reply that omits roles still yields an empty list.
            /// </summary>
            public List<string> Roles { get; set; } = new();
        }

        private class RemoteOrganizationsResponse
        {
            public List<RemoteOrganizationInfo>? Organizations { get; set; }
        }

        /// <summary>
        /// Organization as listed by GetRemoteOrganizations, with UserCount passed through to the
        /// calling script.
        /// </summary>
        private class RemoteOrganizationInfo
        {
            public string Name { get; set; } = "";
            public Guid SyncId { get; set; }
            public int UserCount { get; set; }
        }
    }
}
