// Plain stand-in for the remote sync server, for local runs and tests: not the real server.
// Sync push/pull of rows per organization and entity type, attachments, status, billing links
// (to a page that takes no payment) and the assistant wallet (which nothing ever pays into).
using System.Net;
using System.Text.Json;

namespace SyncServer;

public record EntityIn(Guid SyncId, int SyncVersion, DateTime? LastModifiedUtc, bool IsDeleted, JsonElement? Data);
public record PushIn(string? DeviceId, string? UserEmail, Guid OrganizationSyncId, Dictionary<string, List<EntityIn>>? Entities);
public record PullIn(string? DeviceId, string? UserEmail, Guid? OrganizationSyncId, Guid? UserOrganizationSyncId,
    DateTime? LastSyncedUtc, DateTime? LastSyncTimestamp, List<string>? EntityTypes, string? ContinuationToken);
public record FetchIn(Guid OrganizationSyncId, Dictionary<string, List<Guid>>? Entities);
public record OrgCallIn(string? UserEmail, Guid OrganizationSyncId, List<JsonElement>? Entries);
public record NotifyIn(List<Guid>? OrganizationIds);
public record StatusReportIn(bool Success, string? Error, string? AppVersion, int SkippedEntities);
public record BillingIn(string? AccountEmail, Guid? OrganizationId, string? ReturnUrl);
public record WalletIn(Guid OrganizationSyncId, string? UserEmail, decimal CostUsd, Guid? TurnId, bool AutoTopUpEnabled,
    bool RequireApproval, decimal TopUpAmountUsd, decimal AutoTopUpMonthlyCapUsd, decimal? AmountUsd, string? ReturnUrl);

public static class SyncEndpoints
{
    const int PageSize = 500;
    const long MaxAttachmentBytes = 10L * 1024 * 1024;

    static object Out(Row r) => new { syncId = r.SyncId, syncVersion = r.SyncVersion, lastModifiedUtc = r.LastModifiedUtc, isDeleted = r.IsDeleted, data = r.Data };

    static bool IsOrganizationType(string type) =>
        type.Equals("organization", StringComparison.OrdinalIgnoreCase) || type.Equals("organizations", StringComparison.OrdinalIgnoreCase);

    /// <summary>An organization first heard of in a push is recorded, named by its pushed row when there is one.</summary>
    static Org KnownOrg(Store s, Guid syncId, PushIn r)
    {
        if (s.OrgBySyncId(syncId) is { } org) return org;
        var row = r.Entities?.Where(e => IsOrganizationType(e.Key)).SelectMany(e => e.Value).FirstOrDefault(e => e.SyncId == syncId);
        var name = row?.Data is { ValueKind: JsonValueKind.Object } d && d.TryGetProperty("Name", out var n) && n.ValueKind == JsonValueKind.String
            ? n.GetString()! : "Organization " + syncId.ToString()[..8];
        return s.AddOrg(name, syncId);
    }

    static object Balance(Wallet w) => new
    {
        ok = true, canStartTurn = w.PaidUsd - w.UsedUsd > 0, exhausted = w.PaidUsd - w.UsedUsd <= 0,
        remainingUsd = Math.Max(0, w.PaidUsd - w.UsedUsd), totalUsd = w.PaidUsd,
        usageBarFraction = w.PaidUsd > 0 ? (double)Math.Min(1, w.UsedUsd / w.PaidUsd) : 1d,
        exhaustedAction = !w.AutoTopUpEnabled ? "HardStop" : w.RequireTopUpApproval ? "RequestApproval" : "AutoCharge",
        autoTopUpEnabled = w.AutoTopUpEnabled, requireTopUpApproval = w.RequireTopUpApproval, topUpAmountUsd = w.TopUpAmountUsd,
        autoTopUpMonthlyCapUsd = w.AutoTopUpMonthlyCapUsd, pendingTopUpRequestedUtc = w.PendingTopUpRequestedUtc,
        suspended = false, globalPaused = false
    };

    static string NoPaymentUrl(HttpContext ctx, string? returnUrl) =>
        AuthEndpoints.Self(ctx) + "/billing/no-payment?returnUrl=" + Uri.EscapeDataString(returnUrl ?? "");

    public static void MapSync(this WebApplication app)
    {
        app.MapGet("/health", () => Results.Text("Healthy"));

        app.MapPost("/api/sync/push", (PushIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.DeviceForOrg(ctx, r.OrganizationSyncId, out var device) is { } refused) return refused;
                var pushedOrg = KnownOrg(s, r.OrganizationSyncId, r);
                // The organization's id as the pushing install holds it, for the app-device check (whoami).
                pushedOrg.InstallId ??= r.Entities?.SelectMany(e => e.Value).Select(e => e.Data)
                    .Select(d => d is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("organizationId", out var id) && id.TryGetInt32(out var n) ? n : (int?)null)
                    .FirstOrDefault(n => n != null);
                var now = DateTime.UtcNow;
                var accepted = new List<Guid>();
                var conflicts = new List<object>();
                foreach (var (type, list) in r.Entities ?? new())
                foreach (var e in list)
                {
                    var row = s.Rows.FirstOrDefault(x => x.Org == r.OrganizationSyncId && x.SyncId == e.SyncId && x.Type.Equals(type, StringComparison.OrdinalIgnoreCase));
                    if (row != null && row.SyncVersion > e.SyncVersion)
                    {
                        conflicts.Add(new { syncId = e.SyncId, entityType = type, localVersion = e.SyncVersion, serverVersion = row.SyncVersion, localData = e.Data, serverData = row.Data, resolution = "server_wins" });
                        continue;
                    }
                    if (row == null) s.Rows.Add(row = new Row { Org = r.OrganizationSyncId, SyncId = e.SyncId, Type = type });
                    (row.SyncVersion, row.LastModifiedUtc, row.IsDeleted, row.Data, row.StoredUtc, row.Seq) = (e.SyncVersion, e.LastModifiedUtc, e.IsDeleted, e.Data, now, ++s.Seq);
                    accepted.Add(e.SyncId);
                }
                device.LastSyncAt = now;
                return Results.Json(new { success = true, accepted = accepted.Count, rejected = conflicts.Count, conflicts, serverTimestampUtc = now, successfulSyncIds = accepted, failedEntities = Array.Empty<object>() });
            }
        });

        app.MapPost("/api/sync/pull", (PullIn r, Store s, HttpContext ctx) =>
        {
            var orgId = r.OrganizationSyncId is { } g && g != Guid.Empty ? g : r.UserOrganizationSyncId ?? Guid.Empty;
            var since = r.LastSyncedUtc ?? r.LastSyncTimestamp;
            long.TryParse(r.ContinuationToken, out var after);
            lock (s.Gate)
            {
                if (s.DeviceForOrg(ctx, orgId, out var device) is { } refused) return refused;
                // Each stored type answers under the name the caller asked for it by.
                var asked = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var t in r.EntityTypes ?? new()) asked.TryAdd(t, t);
                string? Name(string type) => asked.Count == 0 ? type : asked.GetValueOrDefault(type);
                var rows = s.Rows.Where(x => x.Org == orgId && x.Seq > after && (since == null || x.StoredUtc > since) && Name(x.Type) != null)
                    .OrderBy(x => x.Seq).Take(PageSize + 1).ToList();
                var hasMore = rows.Count > PageSize;
                if (hasMore) rows.RemoveAt(PageSize);
                var entities = rows.GroupBy(x => Name(x.Type)!).ToDictionary(g => g.Key, g => g.Select(Out).ToList());
                // The organization itself, as the server knows it, for callers that ask for it and hold no pushed row of it.
                var org = s.OrgBySyncId(orgId);
                foreach (var type in asked.Keys.Where(IsOrganizationType))
                    if (after == 0 && org != null && (since == null || org.UpdatedUtc > since)
                        && !s.Rows.Any(x => x.Org == orgId && x.SyncId == orgId && x.Type.Equals(type, StringComparison.OrdinalIgnoreCase)))
                        (entities.TryGetValue(type, out var list) ? list : entities[type] = new()).Add(new { syncId = org.SyncId, syncVersion = 1, isDeleted = false, data = new Dictionary<string, object> { ["Name"] = org.Name } });
                device.LastSyncAt = DateTime.UtcNow;
                return Results.Json(new { success = true, serverTimestampUtc = DateTime.UtcNow, entities, hasMore, continuationToken = hasMore ? rows[^1].Seq.ToString() : null });
            }
        });

        app.MapPost("/api/sync/fetch-entities", (FetchIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.DeviceForOrg(ctx, r.OrganizationSyncId, out _) is { } refused) return refused;
                var entities = new Dictionary<string, List<object>>();
                var notFound = new Dictionary<string, List<Guid>>();
                foreach (var (type, ids) in r.Entities ?? new())
                foreach (var id in ids)
                {
                    var row = s.Rows.FirstOrDefault(x => x.Org == r.OrganizationSyncId && x.SyncId == id && x.Type.Equals(type, StringComparison.OrdinalIgnoreCase));
                    if (row != null) (entities.TryGetValue(type, out var l) ? l : entities[type] = new()).Add(Out(row));
                    else (notFound.TryGetValue(type, out var m) ? m : notFound[type] = new()).Add(id);
                }
                return Results.Json(new { success = true, entities, notFound });
            }
        });

        // Direct-writer installs announce the organizations they wrote to; the stand-in keeps the list.
        app.MapPost("/api/sync/notify", (NotifyIn r, Store s, IConfiguration config, HttpContext ctx) =>
        {
            var key = config["NotifyKey"];
            if (string.IsNullOrEmpty(key) || ctx.Request.Headers["X-Internal-Key"] != key) return Store.Error(401, "Invalid internal key.");
            lock (s.Gate) s.Notified.AddRange(r.OrganizationIds ?? new());
            return Results.Json(new { success = true });
        });

        app.MapPost("/api/sync/finalize-push", (OrgCallIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.DeviceForOrg(ctx, r.OrganizationSyncId, out var device) is { } refused) return refused;
                device.LastSyncAt = DateTime.UtcNow;
                return Results.Json(new { success = true });
            }
        });

        app.MapPost("/api/sync/ledger-entries", (OrgCallIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.DeviceForOrg(ctx, r.OrganizationSyncId, out _) is { } refused) return refused;
                var ledger = s.Ledger.TryGetValue(r.OrganizationSyncId, out var l) ? l : s.Ledger[r.OrganizationSyncId] = new();
                var stored = new List<Guid>();
                foreach (var entry in r.Entries ?? new())
                    if (entry.TryGetProperty("syncId", out var id) && id.TryGetGuid(out var syncId))
                    {
                        ledger[syncId] = entry.Clone();
                        stored.Add(syncId);
                    }
                return Results.Json(new { success = true, stored });
            }
        });

        app.MapPost("/api/sync/report-status", (StatusReportIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.Device(ctx, out var d) is { } refused) return refused;
                d.LastSyncStatus = r.Success ? "success" : "failed";
                d.LastSyncError = r.Success ? null : r.Error;
                d.SkippedEntities = r.SkippedEntities;
                d.AppVersion = r.AppVersion ?? d.AppVersion;
                if (r.Success) d.LastSuccessfulSyncAt = DateTime.UtcNow;
                return Results.Json(new { success = true });
            }
        });

        app.MapGet("/api/sync/status", (Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.Device(ctx, out var d) is { } refused) return refused;
                var rows = s.Rows.Where(x => d.OrgSyncId == null || x.Org == d.OrgSyncId).ToList();
                return Results.Json(new
                {
                    serverTimeUtc = DateTime.UtcNow, serverVersion = "sync stand-in", deviceLastSyncUtc = d.LastSyncAt,
                    pendingPullCount = rows.Count(x => d.LastSyncAt == null || x.StoredUtc > d.LastSyncAt),
                    entityCounts = rows.GroupBy(x => x.Type).ToDictionary(g => g.Key, g => g.Count())
                });
            }
        });

        app.MapGet("/api/sync/reset-directive", (Store s, HttpContext ctx) =>
        {
            lock (s.Gate) return s.Device(ctx, out _) ?? Results.Json(new { resetRequested = false });
        });

        app.MapGet("/api/sync/user-org-info", (string? email, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.Device(ctx, out _) is { } refused) return refused;
                var u = s.UserByEmail(email);
                return u == null ? Store.Error(404, "No such user.") : Results.Json(new { organizationSyncId = u.OrgSyncId });
            }
        });

        app.MapGet("/api/sync/attachments/{syncId:guid}", (Guid syncId, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.Device(ctx, out _) is { } refused) return refused;
                return s.Attachments.TryGetValue(syncId, out var a) ? Results.Bytes(a.Bytes, a.ContentType) : Results.NotFound();
            }
        });

        app.MapPost("/api/sync/attachments/{syncId:guid}", async (Guid syncId, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
                if (s.Device(ctx, out _) is { } refused) return refused;
            var type = ctx.Request.ContentType?.Split(';')[0].Trim().ToLowerInvariant();
            if (type is not ("image/png" or "image/jpeg")) return Results.StatusCode((int)HttpStatusCode.UnsupportedMediaType);
            using var buffer = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(buffer);
            if (buffer.Length == 0) return Store.Error(400, "Empty attachment.");
            if (buffer.Length > MaxAttachmentBytes) return Results.StatusCode((int)HttpStatusCode.RequestEntityTooLarge);
            lock (s.Gate) s.Attachments[syncId] = (buffer.ToArray(), type);
            return Results.Ok(new { success = true });
        });

        // Billing links: a page on this stand-in that takes no payment; nothing here marks an organization paid.
        app.MapPost("/api/sync/billing/{endpoint}", (string endpoint, BillingIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.Device(ctx, out _) is { } refused) return refused;
                if (endpoint is not ("checkout-link" or "portal-link")) return Store.Error(404, "Unknown billing link.");
                return Results.Json(new { success = true, url = NoPaymentUrl(ctx, r.ReturnUrl) });
            }
        });

        app.MapGet("/billing/no-payment", (string? returnUrl) =>
        {
            var back = Uri.TryCreate(returnUrl, UriKind.Absolute, out var u) && u.Scheme is "http" or "https"
                ? $"<p><a href=\"{WebUtility.HtmlEncode(u.ToString())}\">Back to Flex</a></p>" : "";
            return Results.Content(
                "<!DOCTYPE html><html><head><title>No payment taken</title></head><body><h1>No payment is taken here</h1>" +
                "<p>This is the local stand-in for the sync server. It has no payment provider: no card is asked for, " +
                "nothing is charged and no organization or assistant balance is marked paid.</p>" + back + "</body></html>",
                "text/html");
        });

        // Assistant wallet: usage is recorded, but nothing is ever paid in, so no turn can start.
        app.MapPost("/api/sync/assistant/{action}", (string action, WalletIn r, Store s, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.Device(ctx, out _) is { } refused) return refused;
                var w = s.WalletFor(r.OrganizationSyncId);
                object TopUp(bool ok, string? error, string? url = null) => new { ok, error, url, charged = false, balance = Balance(w) };
                switch (action)
                {
                    case "balance":
                        return Results.Json(Balance(w));
                    case "usage":
                        if (r.TurnId is not { } turn || w.Turns.Add(turn)) w.UsedUsd += Math.Max(0, r.CostUsd);
                        return Results.Json(Balance(w));
                    case "settings":
                        (w.AutoTopUpEnabled, w.RequireTopUpApproval, w.TopUpAmountUsd, w.AutoTopUpMonthlyCapUsd) =
                            (r.AutoTopUpEnabled, r.RequireApproval, r.TopUpAmountUsd, r.AutoTopUpMonthlyCapUsd);
                        return Results.Json(Balance(w));
                    case "top-up":
                        return Results.Json(r.AmountUsd is not >= 10m ? TopUp(false, "invalid_amount") : TopUp(true, null, NoPaymentUrl(ctx, r.ReturnUrl)));
                    case "auto-top-up":
                        if (!w.AutoTopUpEnabled) return Results.Json(TopUp(false, "auto_topup_disabled"));
                        if (!w.RequireTopUpApproval) return Results.Json(TopUp(false, "no_customer"));
                        w.PendingTopUpRequestedUtc ??= DateTime.UtcNow;
                        return Results.Json(TopUp(true, null));
                    case "approve-top-up":
                        return Results.Json(TopUp(false, w.PendingTopUpRequestedUtc == null ? "no_pending_request" : "no_customer"));
                    case "dismiss-top-up":
                        w.PendingTopUpRequestedUtc = null;
                        return Results.Json(TopUp(true, null));
                    default:
                        return Store.Error(404, "Unknown assistant action.");
                }
            }
        });
    }
}
