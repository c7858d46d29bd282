namespace Flex.Services;

/// <summary>
/// The demo sandbox's settings (section <c>Sandbox</c>), read only when <c>Hosting:Sandbox</c> is on.
/// </summary>
public sealed class SandboxOptions
{
    /// <summary>The production PostgreSQL server the organizations are pulled from.</summary>
    public string? SourceConnection { get; set; }

    /// <summary>The organizations the nightly reset pulls again from production; none means no nightly reset.</summary>
    public List<int> NightlyResetOrganizationIds { get; set; } = new();

    /// <summary>The local time of day the nightly reset runs.</summary>
    public TimeSpan NightlyResetTime { get; set; } = new(3, 0, 0);
}
