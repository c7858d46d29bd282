using System.Data;
using System.Data.Common;
using System.Diagnostics;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// Pulls ONE organization from the production PostgreSQL server into this (sandbox) server's database.
/// The copy runs server-side through the <c>sandbox_sync_globals</c> and <c>sandbox_sync_org</c> functions,
/// in ONE transaction (all or nothing). Accounts created in the sandbox for the organization are removed in
/// the same transaction, and an optional after-reset hook runs before the commit.
/// </summary>
public sealed class SandboxOrgSyncService : ISandboxOrgSyncService
{
    /// <summary>Optional sandbox database hook; if present it runs (inside the pull's transaction) after the
    /// organization has been copied: <c>select sandbox_after_reset(integer)</c>.</summary>
    public const string AfterResetHook = "sandbox_after_reset(integer)";

    /// <summary>Shown when a pull is requested while another pull is already running.</summary>
    public const string BusyMessage = "A sandbox pull or the nightly reset is already running; try again in a few minutes.";

    // Interactive pulls fail fast with BusyMessage; the unattended reset waits for the running pull instead.
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private readonly ApplicationDbContext _context;
    private readonly IConfiguration _configuration;
    private readonly ILogger<SandboxOrgSyncService> _logger;

    public SandboxOrgSyncService(
        ApplicationDbContext context,
        IConfiguration configuration,
        ILogger<SandboxOrgSyncService> logger)
    {
        _context = context;
        _configuration = configuration;
        _logger = logger;
    }

    private string? SourceConnection => _configuration["Sandbox:SourceConnection"];

    public bool IsConfigured => !string.IsNullOrWhiteSpace(SourceConnection);

    public async Task<SandboxOrgSyncResult> SyncOrgAsync(
        int organizationId,
        bool requireAfterResetHook = false,
        bool waitIfBusy = false,
        CancellationToken ct = default)
    {
        var source = SourceConnection;
        if (string.IsNullOrWhiteSpace(source))
            throw new InvalidOperationException(
                "Sandbox:SourceConnection is not configured on this host.");
        if (organizationId <= 0)
            throw new ArgumentOutOfRangeException(nameof(organizationId), organizationId, "Enter a production organization ID.");

        // The gate is static, so all instances in this process share one pull at a time. It is
        // taken before the try, so a busy rejection never releases a slot it doesn't hold.
        if (waitIfBusy) await Gate.WaitAsync(ct);
        else if (!await Gate.WaitAsync(TimeSpan.Zero, ct)) throw new InvalidOperationException(BusyMessage);

        try
        {
            var sw = Stopwatch.StartNew();

            // The same connection carries the probe, the pull transaction and every function call below.
            var conn = _context.Database.GetDbConnection();
            // The connection belongs to the context and is opened only when closed, so an
            // already-open connection is reused as is.
            if (conn.State != ConnectionState.Open) await conn.OpenAsync(ct);

            await using var probe = conn.CreateCommand();
            probe.CommandText = $"select to_regprocedure('{AfterResetHook}') is not null";
            // A null or non-boolean result counts as not installed.
            var hookInstalled = await probe.ExecuteScalarAsync(ct) is true;

            // This check runs before the transaction opens, so a refused unattended reset changes
            // nothing.
            if (requireAfterResetHook && !hookInstalled)
                throw new InvalidOperationException(
                    $"{AfterResetHook} is not installed in the sandbox database; the unattended reset " +
                    $"refuses to pull organization {organizationId} without it (SANDBOX_SITE.md \"Nightly reset\").");

            // Disposing the transaction without a commit rolls it back. Any exception before the
            // commit leaves the sandbox unchanged, including the copy and the account removal.
            await using var tx = await conn.BeginTransactionAsync(ct);

            long deleted, copied, tables;
            int usersRemoved;
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandTimeout = 300;
                // count(*) makes the set-returning function run to completion; the count itself is
                // discarded. The globals run before the organization copy.
                cmd.CommandText = "select count(*) from sandbox_sync_globals(@src)";
                AddParam(cmd, "src", source);
                await cmd.ExecuteScalarAsync(ct);
            }

            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandTimeout = 600;
                // The aggregates always return exactly one row, so ReadAsync below always finds
                // one. The coalesce turns an empty result into 0, not null; for example, no rows
                // gives 0, 0, 0.
                cmd.CommandText = "select coalesce(sum(deleted),0), coalesce(sum(copied),0), count(*) from sandbox_sync_org(@org, @src)";
                AddParam(cmd, "org", organizationId);
                AddParam(cmd, "src", source);
                await using var reader = await cmd.ExecuteReaderAsync(ct);
                await reader.ReadAsync(ct);
                deleted = reader.GetInt64(0);
                copied = reader.GetInt64(1);
                tables = reader.GetInt64(2);
            }

            // Sandbox-created accounts are removed inside the same pull transaction.
            usersRemoved = await DeleteSandboxCreatedUsersAsync(conn, tx, organizationId, ct);
            if (usersRemoved > 0)
                _logger.LogInformation("SANDBOX: removed {Count} sandbox-created account(s) from organization {OrgId}",
                    usersRemoved, organizationId);

            // The hook runs last before the commit, so it sees the copied data with sandbox
            // accounts already removed; if it throws, everything rolls back.
            if (hookInstalled)
            {
                await using var hookCmd = conn.CreateCommand();
                hookCmd.Transaction = tx;
                hookCmd.CommandTimeout = 300;
                hookCmd.CommandText = "select sandbox_after_reset(@org)";
                AddParam(hookCmd, "org", organizationId);
                await hookCmd.ExecuteNonQueryAsync(ct);
            }
            else
            {
                _logger.LogDebug("SANDBOX: {Hook} not installed; nothing run after the pull of organization {OrgId}", AfterResetHook, organizationId);
            }

            await tx.CommitAsync(ct);

            // This runs after the commit with the gate still held. An organization with no row is
            // shown as its id, for example "#42".
            var orgName = await _context.Organizations.AsNoTracking()
                .Where(o => o.Id == organizationId)
                .Select(o => o.Name)
                .FirstOrDefaultAsync(ct);

            return new SandboxOrgSyncResult(
                organizationId,
                orgName ?? $"#{organizationId}",
                deleted,
                copied,
                tables,
                sw.Elapsed,
                hookInstalled);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Removes the organization's accounts that were created in the sandbox (those carrying the
    /// sandbox-created claim), together with their keys, roles, claims, logins and tokens.
    /// Returns the number of accounts removed.
    /// </summary>
    public static async Task<int> DeleteSandboxCreatedUsersAsync(DbConnection conn, DbTransaction tx, int organizationId, CancellationToken ct)
    {
        // All ids are read and the reader is closed before any delete runs, because the deletes
        // reuse the same connection.
        var ids = new List<string>();
        await using (var list = conn.CreateCommand())
        {
            list.Transaction = tx;
            list.CommandText = @"select u.""Id"" from ""AspNetUsers"" u
                    where u.""OrganizationId"" = @org
                      and exists (select 1 from ""AspNetUserClaims"" c where c.""UserId"" = u.""Id"" and c.""ClaimType"" = @claim)";
            AddParam(list, "org", organizationId);
            AddParam(list, "claim", "flex:sandbox-created");

            await using var reader = await list.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) ids.Add(reader.GetString(0));
        }

        // Dependent rows go before the AspNetUsers row. The claims delete also removes the marker
        // claim that selected the user.
        string[] deletions =
        {
            @"delete from ""ApiKeys"" where ""CreatedByUserId"" = @id",
            @"delete from ""AspNetUserRoles"" where ""UserId"" = @id",
            @"delete from ""AspNetUserClaims"" where ""UserId"" = @id",
            @"delete from ""AspNetUserLogins"" where ""UserId"" = @id",
            @"delete from ""AspNetUserTokens"" where ""UserId"" = @id",
            @"delete from ""AspNetUsers"" where ""Id"" = @id"
        };

        // This issues one statement per table per user: 3 users give 18 commands. With no matching
        // users, nothing runs and 0 is returned.
        foreach (var userId in ids)
        foreach (var sqlText in deletions)
        {
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sqlText;
            AddParam(cmd, "id", userId);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // This is the number of accounts selected, not the number of rows deleted.
        return ids.Count;
    }

    private static void AddParam(DbCommand cmd, string name, object value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }
}
