namespace Flex.Services;

/// <summary>
/// Where scheduled exports are stored on disk while a download link is
/// live. An operational setting: it has a config key and always a
/// sensible default, so no deployment is forced to set it.
/// </summary>
public sealed class ExportStorageOptions
{
    /// <summary>
    /// Config key. Environment variable:
    /// <c>ScheduledExport__StoragePath</c>.
    /// </summary>
    public const string ConfigKey = "ScheduledExport:StoragePath";

    /// <summary>The fallback used when nothing is configured.</summary>
    public static string DefaultRootPath() =>
        System.IO.Path.Combine(
            System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.LocalApplicationData),
            "Flex", "exports");

    /// <summary>
    /// Directory holding the stored zips. Expected to sit on ordinary
    /// disk storage rather than <c>/tmp</c>: links live for days, and a
    /// system temp directory is not guaranteed to outlive that.
    /// </summary>
    public string RootPath { get; set; } = DefaultRootPath();
}
