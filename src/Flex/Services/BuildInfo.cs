using System.Reflection;

namespace Flex.Services;

/// <summary>
/// The running build's identity — a release version and the commit it was built from.
///
/// <para>The version names the release; the commit names what is actually running. Both
/// are read back from the assembly's attributes.</para>
/// </summary>
public sealed record BuildInfo(string Version, string Build)
{
    /// <summary>The build value used when no commit was stamped into the assembly.</summary>
    public const string DevBuild = "dev";

    /// <summary>The <c>AssemblyMetadataAttribute</c> key the commit is stored under.</summary>
    public const string CommitMetadataKey = "BuildCommit";

    /// <summary>The version value used when the assembly carries none.</summary>
    public const string UnknownVersion = "unknown";

    /// <summary>
    /// Reads the values stamped into the running assembly.
    /// </summary>
    public static BuildInfo FromAssembly(Assembly assembly)
    {
        // A missing attribute yields null, which Resolve turns into UnknownVersion.
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        // The key match is ordinal and case-sensitive; when the key appears more than once, the
        // first attribute wins.
        var commit = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => string.Equals(a.Key, CommitMetadataKey, StringComparison.Ordinal))
            ?.Value;

        return Resolve(informational, commit);
    }

    /// <summary>
    /// The pure half of <see cref="FromAssembly"/> — separate so the fallback rules are
    /// testable without reflection.
    ///
    /// <para>Any build-metadata suffix after '+' is stripped from the version.</para>
    /// </summary>
    public static BuildInfo Resolve(string? informationalVersion, string? buildCommit)
    {
        // Whitespace-only counts as missing, and surrounding whitespace is trimmed before the '+'
        // is looked for.
        var version = string.IsNullOrWhiteSpace(informationalVersion)
            ? UnknownVersion
            : informationalVersion.Trim();

        // For example "1.4.2+abc123" becomes "1.4.2"; a version without '+' is kept whole.
        var metadata = version.IndexOf('+');
        if (metadata >= 0)
        {
            version = version[..metadata];
        }

        // A blank or missing commit reports as DevBuild, "dev".
        var build = string.IsNullOrWhiteSpace(buildCommit)
            ? DevBuild
            : buildCommit.Trim();

        return new BuildInfo(version, build);
    }

    /// <summary>
    /// The health payload: status, version, build and the server time.
    /// </summary>
    public object ToHealthPayload(DateTimeOffset now) => new
    {
        status = "ok",
        version = Version,
        build = Build,
        serverTime = now,
    };
}
