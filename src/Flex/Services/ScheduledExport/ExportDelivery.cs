using Flex.ViewModels.Settings;

namespace Flex.Services.ScheduledExport;

/// <summary>What a destination sender is asked to deliver.</summary>
/// <param name="Target">The destination: kind, connection details and organisation name. Read-only during delivery.</param>
/// <param name="FileName">The full file name, for example
/// <c>flex-export-acme-2026-05-07-0915Z.zip</c> — date-stamped most-recent-last and safe in a bucket.</param>
/// <param name="Content">The zip archive, positioned at the start. The sender reads it but must not dispose it (the caller
/// disposes it once delivery has returned).</param>
/// <param name="SizeBytes">The archive length in bytes.</param>
public sealed record ExportDelivery(ExportRunTarget Target, string FileName, Stream Content, long SizeBytes);

/// <summary>What a successful delivery reports back to the runner.</summary>
/// <param name="Description">A short, non-secret summary for the run outcome, for example <c>uploaded to s3://bucket/key</c>.</param>
/// <param name="SftpHostKeySha256">The SFTP server's host-key fingerprint when this delivery learned it (nothing pinned yet).
/// The caller records it with the run outcome. Null otherwise.</param>
public sealed record ExportDeliveryResult(string Description, string SftpHostKeySha256 = null);

/// <summary>A delivery problem worth showing to the person who owns the schedule. The message is written in operator
/// language. Anything else that escapes a sender (a timeout, out of disk) is still reported, with the exception type added
/// for diagnosis.</summary>
public sealed class ExportDeliveryException : Exception
{
    /// <summary>
    /// The message is recorded as the run outcome unchanged apart from secret redaction, so it must
    /// read well to the schedule owner. The inner exception is kept only for the debug log.
    /// </summary>
    public ExportDeliveryException(string message, Exception inner = null) : base(message, inner)
    {
    }
}
