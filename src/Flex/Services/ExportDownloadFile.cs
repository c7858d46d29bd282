namespace Flex.Services;

/// <summary>A resolved, still-live download.</summary>
public sealed record ExportDownloadFile(
    string FullPath,
    string FileName,
    long SizeBytes);
