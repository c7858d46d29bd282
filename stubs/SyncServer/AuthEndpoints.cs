// Plain stand-in for the remote sync server, for local runs and tests: not the real server.
// Sign-in, device registration, two-factor and user sessions, checked against the users it holds.
namespace SyncServer;

public record LoginIn(string? Email, string? Password, Guid? DeviceId);
public record PasswordChangeIn(string? Email, string? CurrentPassword, string? NewPassword);
public record EmailIn(string? Email);
public record AccessIn(string? FirstName, string? LastName, string? Email, string? OrganizationName, string? Message, string? DeviceName, string? HardwareId);
public record TwoFactorIn(string? Ticket, string? Code, string? RecoveryCode, string? CurrentPassword);
public record RegisterIn(string? DeviceName, string? Platform, string? HardwareId, string? RegistrationKey,
    string? UserEmail, string? Password, string? TwoFactorTicket, string? Code, string? RecoveryCode);

public static class AuthEndpoints
{
    public static string Self(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

    /// <summary>The user whose password matches, or the 401 with the refusal code the code reads.</summary>
    static IResult? Credentials(Store s, string? email, string? password, out User user)
    {
        user = s.UserByEmail(email)!;
        if (user == null || !Store.CheckPassword(user, password))
            return Store.Error(401, "Invalid email or password.", "invalid_credentials");
        return user.IsActive ? null : Store.Error(401, "This account has been deactivated.", "account_deactivated");
    }

    /// <summary>The account's details and fresh offline and session tokens, as a sign-in answers them.</summary>
    static object SignIn(Store s, User u, HttpContext ctx)
    {
        var org = s.OrgBySyncId(u.OrgSyncId);
        var life = TimeSpan.FromDays(30);
        return new
        {
            success = true, userId = u.Id, email = u.Email, firstName = u.FirstName, lastName = u.LastName,
            organizationId = org?.Id, organizationSyncId = org?.SyncId, organizationName = org?.Name,
            userSyncId = u.SyncId, roles = new[] { u.Role },
            offlineToken = s.Issue(s.OfflineTokens, u.Email, life), tokenExpiresAt = DateTime.UtcNow.Add(life),
            userToken = s.Issue(s.UserTokens, u.Email, life), userTokenExpiresAt = DateTime.UtcNow.Add(life),
            syncServerUrl = Self(ctx), recoveryCodesLeft = u.RecoveryCodes.Count
        };
    }

    /// <summary>Issues a device token. A live device with the same hardware id is taken over, and its old token superseded.</summary>
    static object Register(Store s, RegisterIn r, Guid? org, string? verifiedEmail)
    {
        var device = string.IsNullOrEmpty(r.HardwareId) ? null : s.Devices.FirstOrDefault(d => d.IsActive && d.HardwareId == r.HardwareId);
        if (device != null) s.SupersededTokens[device.Token] = device.Id;
        else s.Devices.Add(device = new Device { HardwareId = r.HardwareId ?? "" });
        device.Token = Store.NewToken();
        device.TokenExpires = DateTime.UtcNow.AddDays(90);
        device.Name = r.DeviceName ?? "";
        device.Platform = r.Platform ?? "";
        device.OrgSyncId = org;
        if (verifiedEmail != null) device.VerifiedEmails[verifiedEmail] = DateTime.UtcNow;
        return new { success = true, deviceId = device.Id, apiToken = device.Token, tokenExpires = device.TokenExpires };
    }

    static IResult? SessionUser(Store s, HttpContext ctx, out User user)
    {
        user = null!;
        if (s.Device(ctx, out _) is { } refused) return refused;
        var token = ctx.Request.Headers["X-User-Token"].ToString();
        if (token.Length == 0) return Store.Error(401, "Sign in again to change two-factor settings.", "user_session_missing");
        var found = s.UserByEmail(Store.Holder(s.UserTokens, token));
        if (found is not { IsActive: true }) return Store.Error(401, "Your session has expired.", "user_session_expired");
        user = found;
        return null;
    }

    /// <summary>Changing the second factor ends the account's other sessions and hands back a new one.</summary>
    static string Rotate(Store s, User u)
    {
        foreach (var key in s.UserTokens.Where(t => t.Value.Email == u.Email).Select(t => t.Key).ToList()) s.UserTokens.Remove(key);
        return s.Issue(s.UserTokens, u.Email, TimeSpan.FromDays(30));
    }

    public static void MapAuth(this WebApplication app)
    {
        app.MapGet("/api/sync/server-for", (HttpContext ctx) => Results.Json(new { serverUrl = Self(ctx) }));

        app.MapPost("/api/auth/validate", (LoginIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate) return Credentials(s, r.Email, r.Password, out var u) ?? Results.Json(SignIn(s, u, ctx));
        });

        app.MapPost("/api/auth/validate-with-device", (LoginIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (Credentials(s, r.Email, r.Password, out var u) is { } refused) return refused;
                var device = s.Devices.FirstOrDefault(d => d.IsActive && d.Id == r.DeviceId?.ToString());
                if (device != null) device.VerifiedEmails[u.Email] = DateTime.UtcNow;
                return Results.Json(SignIn(s, u, ctx));
            }
        });

        app.MapPost("/api/auth/check-device-verification", (LoginIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.Device(ctx, out var device) is { } refused) return refused;
                var user = s.UserByEmail(r.Email);
                var verified = user is { IsActive: true } && device.Id == r.DeviceId?.ToString() && device.VerifiedEmails.ContainsKey(user.Email);
                return Results.Json(new { verified, userSyncId = verified ? user!.SyncId : (Guid?)null, verifiedAt = verified ? device.VerifiedEmails[user!.Email] : (DateTime?)null });
            }
        });

        app.MapPost("/api/auth/change-password", (PasswordChangeIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.Device(ctx, out _) is { } refused) return refused;
                if (Credentials(s, r.Email, r.CurrentPassword, out var u) is { } wrong) return wrong;
                if (string.IsNullOrEmpty(r.NewPassword)) return Store.Error(400, "A new password is required.");
                u.PasswordHash = Store.Hash(r.NewPassword);
                return Results.Json(new { success = true });
            }
        });

        app.MapPost("/api/auth/refresh-offline-token", (EmailIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.Device(ctx, out _) is { } refused) return refused;
                var u = s.UserByEmail(r.Email);
                if (u == null) return Results.Json(new { success = false, reason = "user_not_found" }, statusCode: 404);
                if (!u.IsActive) return Results.Json(new { success = false, reason = "account_deactivated" }, statusCode: 403);
                var life = TimeSpan.FromDays(30);
                return Results.Json(new { success = true, token = s.Issue(s.OfflineTokens, u.Email, life), expiresAt = DateTime.UtcNow.Add(life) });
            }
        });

        app.MapPost("/api/auth/request-access", (AccessIn r, Store s) =>
        {
            if (string.IsNullOrWhiteSpace(r.Email) || string.IsNullOrWhiteSpace(r.OrganizationName))
                return Store.Error(400, "Email and organization are required.");
            lock (s.Gate)
            {
                var request = new AccessRequest
                {
                    Id = s.AccessRequests.Count + 1, Email = r.Email.Trim(), FirstName = r.FirstName ?? "", LastName = r.LastName ?? "",
                    OrganizationName = r.OrganizationName.Trim(), Message = r.Message, DeviceName = r.DeviceName, HardwareId = r.HardwareId
                };
                s.AccessRequests.Add(request);
                return Results.Json(new { success = true, id = request.Id });
            }
        });

        app.MapPost("/api/auth/user-session/whoami", (Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.Device(ctx, out _) is { } refused) return refused;
                var u = s.UserByEmail(Store.Holder(s.UserTokens, ctx.Request.Headers["X-User-Token"].ToString()));
                var org = s.OrgBySyncId(u?.OrgSyncId);
                if (u is not { IsActive: true } || org == null) return Store.Error(401, "Your session has expired.", "user_session_expired");
                return Results.Json(new { success = true, userId = u.Id, organizationId = org.InstallId ?? org.Id, email = u.Email });
            }
        });

        app.MapPost("/api/auth/user-session/revoke", (Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.Device(ctx, out _) is { } refused) return refused;
                return s.UserTokens.Remove(ctx.Request.Headers["X-User-Token"].ToString())
                    ? Results.Json(new { success = true })
                    : Store.Error(404, "No such session.");
            }
        });

        app.MapPost("/api/admin/authenticate", (LoginIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.Device(ctx, out _) is { } refused) return refused;
                if (Credentials(s, r.Email, r.Password, out var u) is { } wrong) return wrong;
                if (u.Role != "SystemAdmin") return Store.Error(403, "Only a SystemAdmin gets an admin token.");
                var life = TimeSpan.FromHours(8);
                return Results.Json(new { success = true, adminToken = s.Issue(s.AdminTokens, u.Email, life), expiresAt = DateTime.UtcNow.Add(life) });
            }
        });

        app.MapPost("/api/auth/two-factor/verify", (TwoFactorIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.Device(ctx, out _) is { } refused) return refused;
                var u = s.UserByEmail(Store.Holder(s.Tickets, r.Ticket));
                if (u is not { IsActive: true }) return Store.Error(401, "The sign-in has expired. Sign in again.", "ticket_invalid");
                if (!Store.CheckSecondFactor(u, r.Code, r.RecoveryCode)) return Store.Error(401, "That code is not right.", "invalid_code");
                s.Tickets.Remove(r.Ticket!);
                return Results.Json(SignIn(s, u, ctx));
            }
        });

        app.MapPost("/api/auth/two-factor/{action}", (string action, TwoFactorIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (SessionUser(s, ctx, out var u) is { } refused) return refused;
                var bad = Store.Error(400, "That code is not right.", "invalid_code");
                switch (action)
                {
                    case "status":
                        return Results.Json(new { twoFactorEnabled = u.TwoFactorEnabled, hasAuthenticator = u.AuthenticatorKey != null, recoveryCodesLeft = u.RecoveryCodes.Count, organizationRequiresTwoFactor = false });
                    case "authenticator-key":
                        u.AuthenticatorKey ??= Store.NewAuthenticatorKey();
                        return Results.Json(new { sharedKey = u.AuthenticatorKey });
                    case "enable":
                        if (!Store.CheckPassword(u, r.CurrentPassword)) return Store.Error(400, "The current password is not right.", "invalid_password");
                        if (!Store.CheckCode(u.AuthenticatorKey, r.Code)) return bad;
                        u.TwoFactorEnabled = true;
                        u.RecoveryCodes = Store.NewRecoveryCodes();
                        return Results.Json(new { success = true, userToken = Rotate(s, u), recoveryCodes = u.RecoveryCodes });
                    case "disable":
                    case "reset-authenticator":
                        if (!u.TwoFactorEnabled || !Store.CheckSecondFactor(u, r.Code, r.RecoveryCode)) return bad;
                        u.TwoFactorEnabled = false;
                        u.RecoveryCodes.Clear();
                        if (action == "reset-authenticator") u.AuthenticatorKey = null;
                        return Results.Json(new { success = true, userToken = Rotate(s, u) });
                    case "recovery-codes":
                        if (!u.TwoFactorEnabled || !Store.CheckCode(u.AuthenticatorKey, r.Code)) return bad;
                        u.RecoveryCodes = Store.NewRecoveryCodes();
                        return Results.Json(new { success = true, recoveryCodes = u.RecoveryCodes });
                    default:
                        return Store.Error(404, "Unknown two-factor action.");
                }
            }
        });

        app.MapPost("/api/sync/register", (RegisterIn r, Store s) =>
        {
            lock (s.Gate)
            {
                var key = s.Keys.FirstOrDefault(k => k.Key == r.RegistrationKey?.Trim());
                if (key is not { IsActive: true } || key.ExpiresUtc < DateTime.UtcNow || key.UsedCount >= key.MaxUses)
                    return Store.Error(400, "Invalid, expired or used registration key.");
                key.UsedCount++;
                var org = key.OrganizationId is > 0 ? s.Orgs.FirstOrDefault(o => o.Id == key.OrganizationId)?.SyncId : null;
                return Results.Json(Register(s, r, org, null));
            }
        });

        app.MapPost("/api/sync/register-auto", (RegisterIn r, Store s) =>
        {
            lock (s.Gate)
            {
                if (Credentials(s, r.UserEmail, r.Password, out var u) is { } refused) return refused;
                if (u.TwoFactorEnabled)
                    return Results.Json(new { success = false, code = "two_factor_required", error = "Enter the code from your authenticator app.",
                        twoFactorTicket = s.Issue(s.Tickets, u.Email, TimeSpan.FromMinutes(5)) }, statusCode: 401);
                return Results.Json(Register(s, r, u.OrgSyncId, u.Email));
            }
        });

        app.MapPost("/api/sync/register-auto/complete", (RegisterIn r, Store s) =>
        {
            lock (s.Gate)
            {
                var u = s.UserByEmail(Store.Holder(s.Tickets, r.TwoFactorTicket));
                if (u is not { IsActive: true }) return Store.Error(401, "The sign-in has expired. Sign in again.", "ticket_invalid");
                if (!Store.CheckSecondFactor(u, r.Code, r.RecoveryCode)) return Store.Error(401, "That code is not right.", "invalid_code");
                s.Tickets.Remove(r.TwoFactorTicket!);
                return Results.Json(Register(s, r, u.OrgSyncId, u.Email));
            }
        });

        app.MapPost("/api/sync/refresh-token", (Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.Device(ctx, out var d) is { } refused) return refused;
                d.Token = Store.NewToken();
                d.TokenExpires = DateTime.UtcNow.AddDays(90);
                return Results.Json(new { success = true, deviceId = d.Id, apiToken = d.Token, tokenExpires = d.TokenExpires });
            }
        });
    }
}
