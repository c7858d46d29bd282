/*
 * Orders version strings such as "v1.2.3-beta.4.5" by major, minor and patch, then by prerelease
 * label, prerelease number and sub-patch. Parse turns each string into a struct, leaving any
 * missing or non-numeric part at zero. Compare then checks the fields in order, and IsNewer wraps
 * it.
 */
namespace Flex.Services;

public static class FlexVersionComparer
{
    public static bool IsNewer(string currentVersion, string remoteVersion)
    {
        // Remote is passed first, so a positive result means the remote version is ahead.
        return Compare(remoteVersion, currentVersion) > 0;
    }

    public static int Compare(string a, string b)
    {
        var va = Parse(a);
        var vb = Parse(b);

        var cmp = va.Major.CompareTo(vb.Major);
        if (cmp != 0) return cmp;

        cmp = va.Minor.CompareTo(vb.Minor);
        if (cmp != 0) return cmp;

        cmp = va.Patch.CompareTo(vb.Patch);
        if (cmp != 0) return cmp;

        // A version without a suffix ranks above a prerelease of the same core, so "1.2.0" against
        // "1.2.0-rc.1" returns 1.
        if (!va.HasPrerelease && !vb.HasPrerelease) return 0;
        if (!va.HasPrerelease) return 1;
        if (!vb.HasPrerelease) return -1;

        // Labels are compared alphabetically, ignoring case, so "alpha" sorts before "beta" and
        // "rc".
        cmp = string.Compare(va.PrereleaseLabel, vb.PrereleaseLabel, StringComparison.OrdinalIgnoreCase);
        if (cmp != 0) return cmp;

        // Numbers are compared as integers, so "beta.10" ranks above "beta.2".
        cmp = va.PrereleaseNumber.CompareTo(vb.PrereleaseNumber);
        if (cmp != 0) return cmp;

        return va.SubPatch.CompareTo(vb.SubPatch);
    }

    private static ParsedVersion Parse(string version)
    {
        var v = new ParsedVersion();
        // A null or blank string parses as 0.0.0 with no prerelease.
        if (string.IsNullOrWhiteSpace(version)) return v;

        version = version.TrimStart('v', 'V');

        // Only the first dash splits the string, and any later dashes stay in the prerelease text.
        var dashIndex = version.IndexOf('-');
        string main, prerelease;
        if (dashIndex >= 0)
        {
            main = version[..dashIndex];
            prerelease = version[(dashIndex + 1)..];
            v.HasPrerelease = true;
        }
        else
        {
            main = version;
            prerelease = "";
        }

        // "1.2" parses the same as "1.2.0", and "1.x.3" parses as 1.0.3.
        var parts = main.Split('.');
        if (parts.Length >= 1 && int.TryParse(parts[0], out var major)) v.Major = major;
        if (parts.Length >= 2 && int.TryParse(parts[1], out var minor)) v.Minor = minor;
        if (parts.Length >= 3 && int.TryParse(parts[2], out var patch)) v.Patch = patch;

        // "1.0.0-" is flagged as a prerelease with a null label, so it still ranks below "1.0.0".
        if (v.HasPrerelease && prerelease.Length > 0)
        {
            var preParts = prerelease.Split('.');
            // "rc.2.1" gives the label "rc", number 2 and sub-patch 1.
            v.PrereleaseLabel = preParts[0];
            if (preParts.Length >= 2 && int.TryParse(preParts[1], out var preNum)) v.PrereleaseNumber = preNum;
            if (preParts.Length >= 3 && int.TryParse(preParts[2], out var sub)) v.SubPatch = sub;
        }

        return v;
    }

    private struct ParsedVersion
    {
        public int Major;
        public int Minor;
        public int Patch;
        public bool HasPrerelease;
        public string PrereleaseLabel;
        public int PrereleaseNumber;
        public int SubPatch;
    }
}
