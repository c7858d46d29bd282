// Plain stand-in for the remote sync server, for local runs and tests: not the real server.
// Platform administration (SystemAdmin), organization administration (X-Admin-Email), admin
// removal requests, app updates, and a Google Local Services stand-in that is never configured.
using System.Security.Cryptography;
using System.Text.Json;

namespace SyncServer;

public record AdminUserIn(string? Email, string? FirstName, string? LastName, string? Password, string? Role,
    Guid? OrganizationSyncId, Guid? UserSyncId, bool? IsActive, string? NewPassword);
public record NameIn(string? Name);
public record KeyIn(int OrganizationId, int ExpiresInDays, int MaxUses, int KeyId);
public record ManageIn(int Id, string? Email, string? Action, bool? IsActive, bool? Active, string? Role, string? NewEmail);
public record RemovalIn(int RequestId, string? TargetEmail, string? Action, string? Role, string? Reason, string? Verb);
public record VersionIn(string? Version);

public static class AdminEndpoints
{
    const string LastAdminMessage = "This is the organization's last active Organization Admin. Make someone else an Organization Admin first.";
    static readonly string[] OrgRoles = { "OrganizationAdmin", "Manager", "User" };

    static object UserOut(Store s, User u) => new
    {
        id = u.Id, email = u.Email, firstName = u.FirstName, lastName = u.LastName, syncId = u.SyncId, userSyncId = u.SyncId,
        organizationSyncId = u.OrgSyncId ?? Guid.Empty, organizationName = s.OrgBySyncId(u.OrgSyncId)?.Name ?? "",
        isActive = u.IsActive, roles = new[] { u.Role }
    };

    static object RemovalOut(RemovalRequest q) => new
    {
        id = q.Id, targetUserId = q.TargetUserId, targetEmail = q.TargetEmail, targetName = q.TargetName,
        requestedByUserId = q.RequestedByUserId, requestedByEmail = q.RequestedByEmail, requestedByName = q.RequestedByName,
        action = q.Action, newRole = q.NewRole, reason = q.Reason, status = q.Status, createdUtc = q.CreatedUtc,
        effectiveUtc = q.EffectiveUtc, resolvedUtc = q.ResolvedUtc, resolvedByEmail = q.ResolvedByEmail, resolutionNote = q.ResolutionNote
    };

    static IResult Refuse(int status, string error, RemovalRequest q) =>
        Results.Json(new { success = false, error, request = RemovalOut(q) }, statusCode: status);

    /// <summary>Carries out a removal, or says why it can no longer be done.</summary>
    static string? ApplyRemoval(Store s, RemovalRequest q)
    {
        var target = s.Users.FirstOrDefault(u => u.Id == q.TargetUserId);
        if (target is not { IsActive: true, Role: "OrganizationAdmin" }) return "The account is no longer an active Organization Admin.";
        if (!s.Users.Any(u => u != target && u.IsActive && u.Role == "OrganizationAdmin" && u.OrgSyncId == q.Org)) return LastAdminMessage;
        if (q.Action == "Deactivate") target.IsActive = false;
        else target.Role = q.NewRole!;
        return null;
    }

    static void Close(RemovalRequest q, string status, string? by, string? note = null) =>
        (q.Status, q.ResolvedUtc, q.ResolvedByEmail, q.ResolutionNote) = (status, DateTime.UtcNow, by, note);

    static string Name(User u) => (u.FirstName + " " + u.LastName).Trim();

    public static void MapAdmin(this WebApplication app)
    {
        var admin = app.MapGroup("/api/sync/admin");

        admin.MapGet("/organizations", (Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
                return s.SystemAdmin(ctx, out _) ?? Results.Json(new
                {
                    organizations = s.Orgs.Select(o => new { id = o.Id, name = o.Name, syncId = o.SyncId, userCount = s.Users.Count(u => u.OrgSyncId == o.SyncId) })
                });
        });

        admin.MapGet("/users", (Store s, HttpContext ctx) =>
        {
            lock (s.Gate) return s.SystemAdmin(ctx, out _) ?? Results.Json(new { users = s.Users.Select(u => UserOut(s, u)) });
        });

        admin.MapPost("/create-user", (AdminUserIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.SystemAdmin(ctx, out _) is { } refused) return refused;
                if (string.IsNullOrWhiteSpace(r.Email) || string.IsNullOrEmpty(r.Password)) return Store.Error(400, "Email and password are required.");
                if (!Store.Roles.Contains(r.Role)) return Store.Error(400, "Unknown role.");
                if (s.UserByEmail(r.Email) != null) return Store.Error(409, "A user with this email already exists.", "email_taken");
                var org = s.OrgBySyncId(r.OrganizationSyncId);
                if (org == null && r.Role != "SystemAdmin") return Store.Error(400, "Organization not found.");
                var u = new User { Email = r.Email.Trim(), FirstName = r.FirstName ?? "", LastName = r.LastName ?? "", PasswordHash = Store.Hash(r.Password), Role = r.Role!, OrgSyncId = org?.SyncId };
                s.Users.Add(u);
                return Results.Json(new { success = true, userId = u.Id, userSyncId = u.SyncId });
            }
        });

        admin.MapPost("/edit-user", (AdminUserIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.SystemAdmin(ctx, out _) is { } refused) return refused;
                var u = s.Users.FirstOrDefault(x => x.SyncId == r.UserSyncId);
                if (u == null) return Store.Error(404, "User not found.");
                var role = r.Role ?? u.Role;
                if (!Store.Roles.Contains(role)) return Store.Error(400, "Unknown role.");
                var org = s.OrgBySyncId(r.OrganizationSyncId);
                if (org == null && role != "SystemAdmin") return Store.Error(400, "A valid organization is required for non-SystemAdmin accounts.");
                (u.FirstName, u.LastName, u.Role, u.OrgSyncId) = (r.FirstName ?? u.FirstName, r.LastName ?? u.LastName, role, org?.SyncId);
                u.IsActive = r.IsActive ?? u.IsActive;
                return Results.Json(new { success = true });
            }
        });

        admin.MapPost("/delete-user", (AdminUserIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.SystemAdmin(ctx, out var me) is { } refused) return refused;
                var u = s.Users.FirstOrDefault(x => x.SyncId == r.UserSyncId);
                if (u == null) return Store.Error(404, "User not found.");
                if (u == me) return Store.Error(400, "You cannot delete your own account.");
                s.Users.Remove(u);
                foreach (var t in s.UserTokens.Where(t => t.Value.Email == u.Email).Select(t => t.Key).ToList()) s.UserTokens.Remove(t);
                return Results.Json(new { success = true });
            }
        });

        admin.MapPost("/reset-password", (AdminUserIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.SystemAdmin(ctx, out _) is { } refused) return refused;
                var u = s.Users.FirstOrDefault(x => x.SyncId == r.UserSyncId);
                if (u == null) return Store.Error(404, "User not found.");
                if (string.IsNullOrEmpty(r.NewPassword)) return Store.Error(400, "A new password is required.");
                u.PasswordHash = Store.Hash(r.NewPassword);
                return Results.Json(new { success = true });
            }
        });

        admin.MapPost("/create-organization", (NameIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.SystemAdmin(ctx, out _) is { } refused) return refused;
                if (string.IsNullOrWhiteSpace(r.Name)) return Store.Error(400, "A name is required.");
                if (s.Orgs.Any(o => o.Name.Equals(r.Name.Trim(), StringComparison.OrdinalIgnoreCase))) return Store.Error(409, "An organization with this name already exists.");
                var org = s.AddOrg(r.Name.Trim());
                return Results.Json(new { success = true, id = org.Id, syncId = org.SyncId, name = org.Name });
            }
        });

        admin.MapPost("/create-key", (KeyIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.SystemAdmin(ctx, out _) is { } refused) return refused;
                var hex = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
                var key = new RegKey
                {
                    Id = s.Keys.Count == 0 ? 1 : s.Keys.Max(k => k.Id) + 1, Key = string.Join("-", hex.Chunk(4).Select(c => new string(c))),
                    OrganizationId = r.OrganizationId > 0 ? r.OrganizationId : null, MaxUses = Math.Max(1, r.MaxUses),
                    ExpiresUtc = DateTime.UtcNow.AddDays(r.ExpiresInDays > 0 ? r.ExpiresInDays : 30)
                };
                s.Keys.Add(key);
                return Results.Json(new { success = true, registrationKey = key.Key, expiresAt = key.ExpiresUtc });
            }
        });

        admin.MapGet("/list-keys", (Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
                return s.SystemAdmin(ctx, out _) ?? Results.Json(new
                {
                    success = true,
                    keys = s.Keys.Select(k => new
                    {
                        id = k.Id, key = k.Key, organizationId = k.OrganizationId, createdUtc = k.CreatedUtc, expiresUtc = k.ExpiresUtc, maxUses = k.MaxUses,
                        usedCount = k.UsedCount, isActive = k.IsActive, isExpired = k.ExpiresUtc < DateTime.UtcNow, isFullyUsed = k.UsedCount >= k.MaxUses
                    })
                });
        });

        admin.MapPost("/revoke-key", (KeyIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.SystemAdmin(ctx, out _) is { } refused) return refused;
                var key = s.Keys.FirstOrDefault(k => k.Id == r.KeyId);
                if (key == null) return Store.Error(404, "Key not found.");
                key.IsActive = false;
                return Results.Json(new { success = true });
            }
        });

        admin.MapDelete("/delete-key/{keyId:int}", (int keyId, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
                return s.SystemAdmin(ctx, out _) ?? (s.Keys.RemoveAll(k => k.Id == keyId) > 0 ? Results.Json(new { success = true }) : Store.Error(404, "Key not found."));
        });

        admin.MapGet("/devices", (Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
                return s.SystemAdmin(ctx, out _) ?? Results.Json(new
                {
                    devices = s.Devices.Select(d => new
                    {
                        deviceId = d.Id, deviceName = d.Name, deviceType = d.Platform, organizationId = s.OrgBySyncId(d.OrgSyncId)?.Id ?? 0,
                        registeredAt = d.RegisteredAt, lastSyncAt = d.LastSyncAt, tokenExpires = d.TokenExpires, isActive = d.IsActive,
                        lastSyncStatus = d.LastSyncStatus, appVersion = d.AppVersion, lastSuccessfulSyncAt = d.LastSuccessfulSyncAt,
                        lastSyncError = d.LastSyncError, lastSyncSkippedEntities = d.SkippedEntities
                    })
                });
        });

        admin.MapPost("/devices/{deviceId}/revoke", (string deviceId, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.SystemAdmin(ctx, out _) is { } refused) return refused;
                var d = s.Devices.FirstOrDefault(x => x.Id.Equals(deviceId, StringComparison.OrdinalIgnoreCase));
                if (d == null) return Store.Error(404, "Device not found.");
                d.IsActive = false;
                return Results.Json(new { success = true });
            }
        });

        admin.MapGet("/table-data", (Guid organizationSyncId, string tableName, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.SystemAdmin(ctx, out _) is { } refused) return refused;
                var rows = s.Rows.Where(x => x.Org == organizationSyncId && x.Type.Equals(tableName, StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.Seq).ToList();
                var data = rows.Take(500).Select(x => x.Data is { ValueKind: JsonValueKind.Object } d
                    ? d.EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value)
                    : new Dictionary<string, object?> { ["SyncId"] = x.SyncId }).ToList();
                return Results.Json(new { columns = data.SelectMany(d => d.Keys).Distinct().ToList(), rows = data, totalCount = rows.Count });
            }
        });

        // ---- organization administration, for the organization of the X-Admin-Email user ----

        var org = admin.MapGroup("/org");

        org.MapGet("/users", (Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
                return s.OrgActor(ctx, 2, out _, out var o)
                    ?? Results.Json(new { users = s.Users.Where(u => u.OrgSyncId == o.SyncId).Select(u => UserOut(s, u)) });
        });

        org.MapPost("/create-user", (AdminUserIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.OrgActor(ctx, 2, out var actor, out var o) is { } refused) return refused;
                if (r.OrganizationSyncId is { } asked && asked != Guid.Empty && asked != o.SyncId) return Store.Error(403, "Users can only be created in your own organization.");
                if (string.IsNullOrWhiteSpace(r.Email) || string.IsNullOrEmpty(r.Password)) return Store.Error(400, "Email and password are required.");
                var role = r.Role ?? "User";
                if (!OrgRoles.Contains(role) || Store.Rank(role) >= Store.Rank(actor.Role)) return Store.Error(403, $"You cannot give the {role} role.");
                if (s.UserByEmail(r.Email) != null) return Store.Error(409, "A user with this email already exists.", "email_taken");
                var u = new User { Email = r.Email.Trim(), FirstName = r.FirstName ?? "", LastName = r.LastName ?? "", PasswordHash = Store.Hash(r.Password), Role = role, OrgSyncId = o.SyncId };
                s.Users.Add(u);
                return Results.Json(new { success = true, userId = u.Id, userSyncId = u.SyncId });
            }
        });

        org.MapPost("/manage-user", (ManageIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.OrgActor(ctx, 2, out var actor, out var o) is { } refused) return refused;
                var target = s.UserByEmail(r.Email);
                if (target == null || target.OrgSyncId != o.SyncId) return Store.Error(404, "The requested user does not exist.");
                if (Store.Rank(actor.Role) <= Store.Rank(target.Role)) return Store.Error(403, "You can only manage accounts below your own role.");
                switch (r.Action)
                {
                    case "set-active":
                        target.IsActive = r.IsActive ?? r.Active ?? target.IsActive;
                        return Results.Json(new { success = true });
                    case "set-role":
                        if (!OrgRoles.Contains(r.Role) || Store.Rank(r.Role) >= Store.Rank(actor.Role)) return Store.Error(403, $"You cannot give the {r.Role} role.");
                        target.Role = r.Role!;
                        return Results.Json(new { success = true });
                    case "reset-password":
                        var temp = Store.TempPassword();
                        target.PasswordHash = Store.Hash(temp);
                        return Results.Json(new { success = true, emailSent = false, tempPassword = temp });
                    case "change-email":
                        if (string.IsNullOrWhiteSpace(r.NewEmail)) return Store.Error(400, "A new email is required.");
                        if (s.UserByEmail(r.NewEmail) != null) return Store.Error(409, "Another account already uses that email.", "email_taken");
                        target.Email = r.NewEmail.Trim();
                        return Results.Json(new { success = true });
                    default:
                        return Store.Error(400, "Unknown action.");
                }
            }
        });

        org.MapGet("/access-requests", (Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.OrgActor(ctx, 2, out _, out var o) is { } refused) return refused;
                var hardware = s.Devices.Where(d => d.OrgSyncId == o.SyncId && d.HardwareId.Length > 0).Select(d => d.HardwareId).ToHashSet();
                return Results.Json(new
                {
                    requests = s.AccessRequests
                        .Where(a => a.Open && (a.OrganizationName.Equals(o.Name, StringComparison.OrdinalIgnoreCase) || hardware.Contains(a.HardwareId ?? "")))
                        .Select(a => new
                        {
                            id = a.Id, email = a.Email, firstName = a.FirstName, lastName = a.LastName, organizationName = a.OrganizationName,
                            message = a.Message, deviceName = a.DeviceName, requestedAt = a.RequestedAt, matchedByDevice = hardware.Contains(a.HardwareId ?? "")
                        })
                });
            }
        });

        org.MapPost("/access-requests/resolve", (ManageIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.OrgActor(ctx, 2, out var actor, out var o) is { } refused) return refused;
                var a = s.AccessRequests.FirstOrDefault(x => x.Id == r.Id && x.Open);
                if (a == null) return Store.Error(404, "The request was not found or is already resolved.");
                if (r.Action == "reject")
                {
                    a.Open = false;
                    return Results.Json(new { success = true });
                }
                if (r.Action != "approve") return Store.Error(400, "Unknown action.");
                var role = string.IsNullOrEmpty(r.Role) ? "User" : r.Role;
                if (!OrgRoles.Contains(role) || Store.Rank(role) >= Store.Rank(actor.Role)) return Store.Error(403, $"You cannot give the {role} role.");
                if (s.UserByEmail(a.Email) != null) return Store.Error(409, "A user with this email already exists.", "email_taken");
                var temp = Store.TempPassword();
                s.Users.Add(new User { Email = a.Email, FirstName = a.FirstName, LastName = a.LastName, PasswordHash = Store.Hash(temp), Role = role, OrgSyncId = o.SyncId });
                a.Open = false;
                return Results.Json(new { success = true, emailSent = false, tempPassword = temp });
            }
        });

        // ---- removal of an Organization Admin: approval by the admin, or 14 days' notice ----

        org.MapGet("/removal-requests", (bool? includeClosed, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
                return s.OrgActor(ctx, 3, out _, out var o)
                    ?? Results.Json(new { requests = s.RemovalRequests.Where(q => q.Org == o.SyncId && (includeClosed == true || q.Status == "Pending")).Select(RemovalOut) });
        });

        org.MapPost("/removal-requests", (RemovalIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.OrgActor(ctx, 3, out var actor, out var o) is { } refused) return refused;
                if (actor.Role == "SystemAdmin") return Store.Error(403, "System Admins change roles directly; removal requests are for Organization Admins.");
                var target = s.UserByEmail(r.TargetEmail);
                if (target == null || target.OrgSyncId != o.SyncId) return Store.Error(404, "The requested user does not exist.");
                if (target.Role != "OrganizationAdmin") return Store.Error(400, "Only Organization Admins need a removal request; change this account directly.");
                var action = r.Action?.ToLowerInvariant() switch { "deactivate" => "Deactivate", "demote" => "Demote", _ => null };
                if (action == null || (action == "Demote" && r.Role is not ("Manager" or "User"))) return Store.Error(400, "A demotion must be to Manager or User.");
                if (r.Reason?.Trim().Length > 500) return Store.Error(400, "The reason must be 500 characters or fewer.");
                if (s.RemovalRequests.Any(q => q.TargetUserId == target.Id && q.Status == "Pending")) return Store.Error(409, "A removal request for this admin is already pending.");
                var q = new RemovalRequest
                {
                    Id = s.RemovalRequests.Count + 1, Org = o.SyncId, TargetUserId = target.Id, TargetEmail = target.Email, TargetName = Name(target),
                    RequestedByUserId = actor.Id, RequestedByEmail = actor.Email, RequestedByName = Name(actor), Action = action,
                    NewRole = action == "Demote" ? r.Role : null, Reason = string.IsNullOrWhiteSpace(r.Reason) ? null : r.Reason.Trim(),
                    EffectiveUtc = DateTime.UtcNow.AddDays(14)
                };
                // An admin removing their own access needs no notice.
                if (target == actor && ApplyRemoval(s, q) is { } cannot) return Store.Error(409, cannot);
                if (target == actor) Close(q, "Applied", actor.Email);
                s.RemovalRequests.Add(q);
                return Results.Json(new { success = true, request = RemovalOut(q), applied = target == actor });
            }
        });

        org.MapPost("/removal-requests/resolve", (RemovalIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.OrgActor(ctx, 3, out var actor, out var o) is { } refused) return refused;
                var q = s.RemovalRequests.FirstOrDefault(x => x.Id == r.RequestId && x.Org == o.SyncId);
                if (q == null) return Store.Error(404, "The removal request was not found.");
                if (q.Status != "Pending") return Refuse(409, "This removal request is already closed.", q);
                var isTarget = q.TargetUserId == actor.Id;
                switch (r.Verb)
                {
                    case "approve" when isTarget:
                        if (ApplyRemoval(s, q) is { } cannot) return Refuse(409, cannot, q);
                        Close(q, "Approved", actor.Email);
                        return Results.Json(new { success = true, request = RemovalOut(q), applied = true });
                    case "contest" when isTarget:
                        Close(q, "Contested", actor.Email);
                        return Results.Json(new { success = true, request = RemovalOut(q), applied = false });
                    case "cancel" when isTarget || q.RequestedByUserId == actor.Id:
                        Close(q, "Cancelled", actor.Email);
                        return Results.Json(new { success = true, request = RemovalOut(q), applied = false });
                    default:
                        return Refuse(403, "Only the admin named in the request can approve or contest it; only they or the requester can cancel it.", q);
                }
            }
        });

        org.MapPost("/removal-requests/apply", (RemovalIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.OrgActor(ctx, 3, out var actor, out var o) is { } refused) return refused;
                var q = s.RemovalRequests.FirstOrDefault(x => x.Id == r.RequestId && x.Org == o.SyncId);
                if (q == null) return Store.Error(404, "The removal request was not found.");
                if (q.Status != "Pending") return Refuse(409, "This removal request is already closed.", q);
                if (q.EffectiveUtc > DateTime.UtcNow) return Refuse(409, "The notice period has not ended yet.", q);
                if (ApplyRemoval(s, q) is { } cannot)
                {
                    Close(q, "Cancelled", actor.Email, cannot);
                    return Refuse(409, cannot, q);
                }
                Close(q, "Applied", actor.Email);
                return Results.Json(new { success = true, request = RemovalOut(q), applied = true });
            }
        });

        // Google Local Services Ads: this stand-in has no Google connection, so LSA is never configured.
        org.MapPost("/lsa/{endpoint}", (string endpoint, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.OrgActor(ctx, 3, out _, out _) is { } refused) return refused;
                return endpoint == "status"
                    ? Results.Json(new { configured = false, connected = false, pollIntervalSeconds = 0, selectedAccounts = Array.Empty<object>(), availableAccounts = Array.Empty<object>() })
                    : Store.Error(400, "lsa_not_configured", "lsa_not_configured");
            }
        });

        // ---- app updates: installers uploaded by a SystemAdmin, offered to devices by push ----

        var updates = app.MapGroup("/api/sync/updates");

        updates.MapGet("/list", (Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
                return s.SystemAdmin(ctx, out _) ?? Results.Json(new
                {
                    latestVersion = s.Updates.FirstOrDefault(u => u.IsLatest)?.Version,
                    updates = s.Updates.Select(u => new
                    {
                        id = u.Id, version = u.Version, fileName = u.FileName, fileSize = u.FileSize, fileHash = u.FileHash, releaseNotes = u.ReleaseNotes,
                        isMandatory = u.IsMandatory, isLatest = u.IsLatest, uploadedAt = u.UploadedAt, uploadedBy = u.UploadedBy
                    })
                });
        });

        updates.MapGet("/devices", (Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
                return s.SystemAdmin(ctx, out _) ?? Results.Json(new
                {
                    devices = s.Devices.Where(d => d.IsActive).Select(d => new
                    {
                        deviceId = d.Id, deviceName = d.Name, organizationName = s.OrgBySyncId(d.OrgSyncId)?.Name, currentVersion = d.AppVersion,
                        targetVersion = d.TargetVersion, updateStatus = d.UpdateStatus, lastCheckAt = d.LastCheckAt,
                        updateStartedAt = d.UpdateStartedAt, updateCompletedAt = d.UpdateCompletedAt, errorMessage = d.UpdateError
                    })
                });
        });

        updates.MapPost("/upload", async (Store s, HttpContext ctx) =>
        {
            User me;
            lock (s.Gate)
                if (s.SystemAdmin(ctx, out me) is { } refused) return refused;
            var form = await ctx.Request.ReadFormAsync();
            var file = form.Files["installer"];
            var version = form["version"].ToString().Trim();
            if (file == null || file.Length == 0 || version.Length == 0) return Store.Error(400, "An installer file and a version are required.");
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            lock (s.Gate)
            {
                if (s.Updates.Any(u => u.Version == version)) return Store.Error(409, $"Version {version} is already uploaded.");
                s.Updates.Add(new AppUpdate
                {
                    Id = s.Updates.Count + 1, Version = version, FileName = file.FileName, FileSize = file.Length, FileHash = hash,
                    ReleaseNotes = form["releaseNotes"].ToString(), IsMandatory = form["isMandatory"] == "true", UploadedBy = me.Email,
                    Bytes = bytes
                });
                return Results.Json(new { success = true, version, fileHash = hash });
            }
        });

        // The installer itself, for a device's self-update (device token).
        updates.MapGet("/download/{version}", (string version, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.Device(ctx, out _) is { } refused) return refused;
                var update = s.Updates.FirstOrDefault(u => u.Version == version);
                return update == null ? Store.Error(404, $"Version {version} is not uploaded.") : Results.File(update.Bytes, "application/octet-stream", update.FileName);
            }
        });

        updates.MapPost("/set-latest", (string? version, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.SystemAdmin(ctx, out _) is { } refused) return refused;
                if (s.Updates.All(u => u.Version != version)) return Store.Error(404, $"Version {version} is not uploaded.");
                foreach (var u in s.Updates) u.IsLatest = u.Version == version;
                return Results.Json(new { success = true });
            }
        });

        updates.MapPost("/push", (VersionIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.SystemAdmin(ctx, out _) is { } refused) return refused;
                if (s.Updates.All(u => u.Version != r.Version)) return Store.Error(404, $"Version {r.Version} is not uploaded.");
                var devices = s.Devices.Where(d => d.IsActive && d.AppVersion != r.Version).ToList();
                foreach (var d in devices) (d.TargetVersion, d.UpdateStatus, d.UpdateError) = (r.Version, "pending", null);
                return Results.Json(new { success = true, devices = devices.Count });
            }
        });

        updates.MapPost("/report-result", (JsonElement r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.Device(ctx, out var d) is { } refused) return refused;
                string? Text(string name) => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                DateTime? Time(string name) => r.TryGetProperty(name, out var v) && v.TryGetDateTime(out var t) ? t : null;
                var ok = r.TryGetProperty("success", out var okValue) && okValue.ValueKind == JsonValueKind.True;
                (d.AppVersion, d.UpdateStatus, d.UpdateError) = (Text("actualVersion") ?? d.AppVersion, ok ? "completed" : "failed", Text("errorMessage"));
                (d.UpdateStartedAt, d.UpdateCompletedAt, d.LastCheckAt) = (Time("startedAt"), Time("completedAt"), DateTime.UtcNow);
                return Results.Json(new { success = true });
            }
        });
    }
}
