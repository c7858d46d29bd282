using Flex.Extensions;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Users;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;

namespace Flex.ViewComponents;

/// <summary>
/// The banner a signed-in user with the <c>ManageUsers</c> permission sees while
/// account-removal requests addressed to their own email are pending.
///
/// <para>The pending requests are read through <see cref="IAdminRemovalService.ListAsync"/>
/// and filtered on the viewer's email. The outcome is cached per user, so one user's
/// pending requests are never shown to anyone else.</para>
/// </summary>
public class AdminRemovalBannerViewComponent : ViewComponent
{
    /// <summary>How long one user's outcome is reused.</summary>
    public static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(1);

    /// <summary>How long a failed read is remembered before the service is asked again.</summary>
    public static readonly TimeSpan FailureCacheFor = TimeSpan.FromMinutes(5);

    /// <summary>The deadline for the pending-requests call.</summary>
    public static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(3);

    private readonly IAdminRemovalService _removals;
    private readonly UserManager<ApplicationUser> _users;
    private readonly IMemoryCache _cache;

    public AdminRemovalBannerViewComponent(
        IAdminRemovalService removals,
        UserManager<ApplicationUser> users,
        IMemoryCache cache)
    {
        _removals = removals;
        _users = users;
        _cache = cache;
    }

    public static string CacheKey(string userId) => $"admin-removal-banner:{userId}";

    public async Task<IViewComponentResult> InvokeAsync()
    {
        var principal = HttpContext.User;
        // Unauthenticated viewers and those without ManageUsers get a null model, so the view
        // renders no banner and the cache is never touched.
        if (principal.Identity?.IsAuthenticated != true
            || !principal.HasPermission("ManageUsers"))
        {
            return View((IReadOnlyList<AdminRemovalRequestInfo>?)null);
        }

        var user = await _users.GetUserAsync(principal);
        // A principal with no matching user record also gets no banner, and nothing is cached for
        // it.
        if (user == null)
        {
            return View((IReadOnlyList<AdminRemovalRequestInfo>?)null);
        }

        // Cached per user: one user's pending requests are nobody else's data.
        var pending = await _cache.GetOrCreateAsync(
            CacheKey(user.Id),
            async entry =>
            {
                var (items, ok) = await FetchAsync(user);
                // A failed read is kept for five minutes rather than one, so a failing service is
                // asked at most once per five minutes per user.
                entry.AbsoluteExpirationRelativeToNow = ok ? CacheFor : FailureCacheFor;
                return items;
            });

        // An empty list becomes null, so "nothing pending" and "no banner" reach the view as the
        // same model.
        return View(pending is { Count: > 0 } ? pending : null);
    }

    /// <summary>
    /// Returns the viewer's pending requests and whether the read succeeded.
    ///
    /// <para>Only pending requests addressed to the viewer's email, compared
    /// case-insensitively, are kept.</para>
    /// </summary>
    private async Task<(IReadOnlyList<AdminRemovalRequestInfo> PendingFor, bool Ok)> FetchAsync(
        ApplicationUser user)
    {
        // Linked to RequestAborted so either the visitor leaving or the three-second deadline
        // cancels the call.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(
            HttpContext.RequestAborted);
        cts.CancelAfter(FetchTimeout);

        try
        {
            var result = await _removals.ListAsync(
                user, includeClosed: false, ct: cts.Token);

            var pending = result.Requests
                .Where(r => r.IsPending
                    && string.Equals(r.TargetEmail, user.Email, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Whatever requests came back are returned even when Succeeded is false; the flag only
            // chooses how long the result is cached.
            return (pending, result.Succeeded);
        }
        catch (OperationCanceledException) when (!HttpContext.RequestAborted.IsCancellationRequested)
        {
            // The deadline fired, not the visitor leaving — report a transient failure
            // and let the page render without the banner.
            return ([], false);
        }
    }
}
