// Plain stand-in for the remote sync server, for local runs and tests: not the real server.
// Holds users, organizations, devices, keys, synced rows and attachments in memory; a restart
// forgets everything except the seeded SystemAdmin and registration key from appsettings.json.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SyncServer;

public sealed class User
{
    public string Id = Guid.NewGuid().ToString();
    public Guid SyncId = Guid.NewGuid();
    public string Email = "", FirstName = "", LastName = "", PasswordHash = "";
    public Guid? OrgSyncId;
    public string Role = "User";
    public bool IsActive = true;
    public string? AuthenticatorKey;
    public bool TwoFactorEnabled;
    public List<string> RecoveryCodes = new();
}

public sealed class Org
{
    public int Id;
    /// <summary>The id the installs that push this organization's rows give it, once a push told it.</summary>
    public int? InstallId;
    public Guid SyncId = Guid.NewGuid();
    public string Name = "";
    public DateTime UpdatedUtc = DateTime.UtcNow;
}

public sealed class Device
{
    public string Id = Guid.NewGuid().ToString();
    public string Token = "", Name = "", Platform = "", HardwareId = "";
    public Guid? OrgSyncId;
    public DateTime RegisteredAt = DateTime.UtcNow, TokenExpires = DateTime.UtcNow.AddDays(90);
    public bool IsActive = true;
    public DateTime? LastSyncAt, LastSuccessfulSyncAt, LastCheckAt, UpdateStartedAt, UpdateCompletedAt;
    public string? LastSyncStatus, LastSyncError, AppVersion, TargetVersion, UpdateError;
    public string UpdateStatus = "none";
    public int SkippedEntities;
    public Dictionary<string, DateTime> VerifiedEmails = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class RegKey
{
    public int Id, MaxUses, UsedCount;
    public int? OrganizationId;
    public string Key = "";
    public DateTime CreatedUtc = DateTime.UtcNow, ExpiresUtc;
    public bool IsActive = true;
}

public sealed class Row
{
    public Guid Org, SyncId;
    public string Type = "";
    public int SyncVersion;
    public DateTime? LastModifiedUtc;
    public bool IsDeleted;
    public JsonElement? Data;
    public DateTime StoredUtc;
    public long Seq;
}

public sealed class AccessRequest
{
    public int Id;
    public string Email = "", FirstName = "", LastName = "", OrganizationName = "";
    public string? Message, DeviceName, HardwareId;
    public DateTime RequestedAt = DateTime.UtcNow;
    public bool Open = true;
}

public sealed class RemovalRequest
{
    public int Id;
    public Guid Org;
    public string TargetUserId = "", TargetEmail = "", RequestedByUserId = "", RequestedByEmail = "";
    public string? TargetName, RequestedByName, NewRole, Reason, ResolvedByEmail, ResolutionNote;
    public string Action = "Demote", Status = "Pending";
    public DateTime CreatedUtc = DateTime.UtcNow, EffectiveUtc;
    public DateTime? ResolvedUtc;
}

public sealed class Wallet
{
    public decimal PaidUsd, UsedUsd, TopUpAmountUsd = 20m, AutoTopUpMonthlyCapUsd = 100m;
    public bool AutoTopUpEnabled, RequireTopUpApproval;
    public DateTime? PendingTopUpRequestedUtc;
    public HashSet<Guid> Turns = new();
}

public sealed class AppUpdate
{
    public int Id;
    public string Version = "", FileName = "", FileHash = "", ReleaseNotes = "", UploadedBy = "";
    public long FileSize;
    public bool IsMandatory, IsLatest;
    public DateTime UploadedAt = DateTime.UtcNow;
    public byte[] Bytes = Array.Empty<byte>();
}

/// <summary>All state of the stand-in. Every handler takes <see cref="Gate"/> while it reads or writes.</summary>
public sealed class Store
{
    public static readonly string[] Roles = { "SystemAdmin", "OrganizationAdmin", "Manager", "User" };

    public readonly object Gate = new();
    public readonly List<User> Users = new();
    public readonly List<Org> Orgs = new();
    public readonly List<Device> Devices = new();
    public readonly List<RegKey> Keys = new();
    public readonly List<Row> Rows = new();
    public readonly List<AccessRequest> AccessRequests = new();
    public readonly List<RemovalRequest> RemovalRequests = new();
    public readonly List<AppUpdate> Updates = new();
    public readonly Dictionary<Guid, Wallet> Wallets = new();
    public readonly Dictionary<Guid, (byte[] Bytes, string ContentType)> Attachments = new();
    public readonly Dictionary<Guid, Dictionary<Guid, JsonElement>> Ledger = new();
    public readonly List<Guid> Notified = new();
    public readonly Dictionary<string, string> SupersededTokens = new();
    public readonly Dictionary<string, (string Email, DateTime Expires)> AdminTokens = new(), OfflineTokens = new(),
        UserTokens = new(), Tickets = new();
    public long Seq;

    public Store(IConfiguration config)
    {
        var seed = config.GetSection("SeedAdmin");
        if (!string.IsNullOrWhiteSpace(seed["Email"]) && !string.IsNullOrEmpty(seed["Password"]))
            Users.Add(new User
            {
                Email = seed["Email"]!.Trim(), PasswordHash = Hash(seed["Password"]!), Role = "SystemAdmin",
                FirstName = seed["FirstName"] ?? "System", LastName = seed["LastName"] ?? "Admin"
            });
        if (!string.IsNullOrWhiteSpace(seed["RegistrationKey"]))
            Keys.Add(new RegKey { Id = 1, Key = seed["RegistrationKey"]!.Trim(), MaxUses = 100, ExpiresUtc = DateTime.UtcNow.AddYears(1) });
    }

    // ---- look-ups ----

    public User? UserByEmail(string? email) =>
        string.IsNullOrWhiteSpace(email) ? null : Users.FirstOrDefault(u => string.Equals(u.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    public Org? OrgBySyncId(Guid? id) => id is null ? null : Orgs.FirstOrDefault(o => o.SyncId == id);

    public Org AddOrg(string name, Guid? syncId = null)
    {
        var org = new Org { Id = Orgs.Count == 0 ? 1 : Orgs.Max(o => o.Id) + 1, Name = name, SyncId = syncId ?? Guid.NewGuid() };
        Orgs.Add(org);
        return org;
    }

    public static int Rank(string? role) => role switch
    {
        "SystemAdmin" => 4,
        "OrganizationAdmin" => 3,
        "Manager" => 2,
        "User" => 1,
        _ => 0
    };

    public Wallet WalletFor(Guid org) => Wallets.TryGetValue(org, out var w) ? w : Wallets[org] = new Wallet();

    // ---- secrets ----

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public static string TempPassword() => "Tmp-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)) + "a1!";

    public static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
        return Convert.ToBase64String(salt) + "." + Convert.ToBase64String(hash);
    }

    public static bool CheckPassword(User user, string? password)
    {
        var parts = user.PasswordHash.Split('.');
        if (password is null || parts.Length != 2) return false;
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[0]), 100_000, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(parts[1]));
    }

    public string Issue(Dictionary<string, (string Email, DateTime Expires)> tokens, string email, TimeSpan life)
    {
        var token = NewToken();
        tokens[token] = (email, DateTime.UtcNow.Add(life));
        return token;
    }

    public static string? Holder(Dictionary<string, (string Email, DateTime Expires)> tokens, string? token) =>
        token != null && tokens.TryGetValue(token, out var t) && t.Expires > DateTime.UtcNow ? t.Email : null;

    // ---- two-factor: RFC 6238 codes (30 s steps, 6 digits, SHA-1) over a base-32 key ----

    private const string Base32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string NewAuthenticatorKey()
    {
        var bytes = RandomNumberGenerator.GetBytes(20);
        var sb = new StringBuilder();
        for (var bit = 0; bit < bytes.Length * 8; bit += 5)
        {
            var chunk = 0;
            for (var i = 0; i < 5; i++)
                chunk = (chunk << 1) | (bit + i < bytes.Length * 8 ? (bytes[(bit + i) / 8] >> (7 - (bit + i) % 8)) & 1 : 0);
            sb.Append(Base32[chunk]);
        }
        return sb.ToString();
    }

    public static bool CheckCode(string? key, string? code)
    {
        code = code?.Replace(" ", "").Replace("-", "");
        if (key is null || code is not { Length: 6 } || !int.TryParse(code, out var wanted)) return false;
        var bits = key.ToUpperInvariant().Select(c => Base32.IndexOf(c)).Where(i => i >= 0)
            .SelectMany(v => Enumerable.Range(0, 5).Select(i => (v >> (4 - i)) & 1)).ToArray();
        var secret = Enumerable.Range(0, bits.Length / 8).Select(b => (byte)Enumerable.Range(0, 8).Aggregate(0, (a, i) => (a << 1) | bits[b * 8 + i])).ToArray();
        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        for (var drift = -1; drift <= 1; drift++)
        {
            var counter = BitConverter.GetBytes(step + drift);
            if (BitConverter.IsLittleEndian) Array.Reverse(counter);
            var h = HMACSHA1.HashData(secret, counter);
            var o = h[^1] & 15;
            var value = (((h[o] & 0x7f) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3]) % 1_000_000;
            if (value == wanted) return true;
        }
        return false;
    }

    /// <summary>A valid authenticator code, or an unused recovery code (which is then spent).</summary>
    public static bool CheckSecondFactor(User user, string? code, string? recoveryCode)
    {
        if (!string.IsNullOrWhiteSpace(code)) return CheckCode(user.AuthenticatorKey, code);
        var match = user.RecoveryCodes.FirstOrDefault(c => string.Equals(c, recoveryCode?.Trim(), StringComparison.OrdinalIgnoreCase));
        return match != null && user.RecoveryCodes.Remove(match);
    }

    public static List<string> NewRecoveryCodes() =>
        Enumerable.Range(0, 10).Select(_ => Convert.ToHexString(RandomNumberGenerator.GetBytes(5)).ToLowerInvariant()).ToList();

    // ---- callers ----

    public static IResult Error(int status, string error, string? code = null) =>
        Results.Json(new { success = false, error, code }, statusCode: status);

    public static string? Bearer(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }

    /// <summary>The registered device whose token is the request's bearer, or the 401 the code reads.</summary>
    public IResult? Device(HttpContext ctx, out Device device)
    {
        var token = Bearer(ctx);
        device = null!;
        if (token != null && SupersededTokens.ContainsKey(token))
            return Error(401, "device_token_superseded", "device_token_superseded");
        var found = token == null ? null : Devices.FirstOrDefault(d => d.Token == token);
        if (found == null) return Error(401, "Invalid API token");
        if (!found.IsActive) return Error(401, "device_revoked", "device_revoked");
        if (found.TokenExpires < DateTime.UtcNow) return Error(401, "Token expired");
        device = found;
        return null;
    }

    /// <summary>A device call made for one organization: a device registered to another one is refused.</summary>
    public IResult? DeviceForOrg(HttpContext ctx, Guid? org, out Device device)
    {
        if (Device(ctx, out device) is { } refused) return refused;
        return device.OrgSyncId is { } bound && org is { } wanted && bound != wanted
            ? Error(403, "device_org_mismatch", "device_org_mismatch")
            : null;
    }

    /// <summary>Platform administration: a device token plus the X-Admin-Token of a signed-in SystemAdmin.</summary>
    public IResult? SystemAdmin(HttpContext ctx, out User admin)
    {
        admin = null!;
        if (Device(ctx, out _) is { } refused) return refused;
        var user = UserByEmail(Holder(AdminTokens, ctx.Request.Headers["X-Admin-Token"].ToString()));
        if (user is not { IsActive: true, Role: "SystemAdmin" }) return Error(401, "Admin session expired or not a SystemAdmin.", "admin_token_invalid");
        admin = user;
        return null;
    }

    /// <summary>
    /// Organization administration: a device token plus X-Admin-Email naming the acting user, whose
    /// organization the call is about. An X-User-Token, when sent, must be that user's session.
    /// </summary>
    public IResult? OrgActor(HttpContext ctx, int minimumRank, out User actor, out Org org)
    {
        actor = null!;
        org = null!;
        if (Device(ctx, out var device) is { } refused) return refused;
        var user = UserByEmail(ctx.Request.Headers["X-Admin-Email"].ToString());
        if (user is not { IsActive: true }) return Error(403, "The acting administrator is not an active user on the server.");
        var userToken = ctx.Request.Headers["X-User-Token"].ToString();
        if (userToken.Length > 0)
        {
            var holder = Holder(UserTokens, userToken);
            if (holder == null) return Error(401, "Your session has expired.", "user_session_expired");
            if (!string.Equals(holder, user.Email, StringComparison.OrdinalIgnoreCase))
                return Error(403, "The session belongs to another account.", "user_session_mismatch");
        }
        var found = OrgBySyncId(user.OrgSyncId ?? device.OrgSyncId);
        if (found == null) return Error(400, "No organization for this administrator.");
        if (device.OrgSyncId is { } bound && bound != found.SyncId) return Error(403, "device_org_mismatch", "device_org_mismatch");
        if (Rank(user.Role) < minimumRank)
            return Error(403, minimumRank >= 3 ? "This needs an OrganizationAdmin." : "This needs a Manager or an OrganizationAdmin.");
        actor = user;
        org = found;
        return null;
    }
}
