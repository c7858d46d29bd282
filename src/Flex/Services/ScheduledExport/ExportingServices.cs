using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Transfer;
using Flex.Models;

namespace Flex.Services.ScheduledExport;

/// <summary>Operational limits for scheduled exports, bound from configuration.</summary>
public sealed class ScheduledExportOptions
{
    /// <summary>How long an SFTP connect, authentication, directory or transfer operation may take before the run fails.</summary>
    public TimeSpan SftpTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Skips the DNS / address check that refuses to send an export to a private, loopback or link-local address.
    /// For self-hosted or development use where the destination genuinely is on the local network or a loopback test
    /// server. Leave false in production.</summary>
    public bool AllowPrivateDestinations { get; set; }
}

/// <summary>Where an export's network sender may actually connect.</summary>
public static class ExportDestinationGuard
{
    /// <summary>Resolves <paramref name="host"/> (an IP literal is taken as-is) and returns an address to connect to, refusing
    /// any private, loopback, link-local or otherwise non-public destination unless <paramref name="allowPrivate"/>.</summary>
    public static async Task<IPAddress> ResolvePublicAsync(string host, bool allowPrivate, CancellationToken ct)
    {
        IPAddress[] addresses;
        // Brackets are stripped so an IPv6 host taken from a URI, such as "[2001:db8::1]", parses
        // as a literal. A non-literal host goes to DNS unchanged.
        var literal = host.Trim('[', ']');
        if (IPAddress.TryParse(literal, out var ip))
        {
            addresses = new[] { ip };
        }
        else
        {
            try
            {
                addresses = await Dns.GetHostAddressesAsync(host, ct);
            }
            catch (SocketException ex)
            {
                throw new ExportDeliveryException("Could not find the server " + host + " (DNS lookup failed).", ex);
            }
        }
        if (addresses.Length == 0)
        {
            throw new ExportDeliveryException("Could not find the server " + host + " (DNS returned no address).");
        }
        // Any, not All: a name that returns one public and one private address is refused as a
        // whole.
        if (!allowPrivate && addresses.Any(WebhookSecurity.IsBlockedAddress))
        {
            throw new ExportDeliveryException(host + " resolves to a private or local network address; exports are only sent to public servers.");
        }
        // IPv4 is preferred when present; otherwise the first address returned is used.
        return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0];
    }
}

/// <summary>Decides whether a server's host key is acceptable: when a fingerprint is pinned it must match exactly; with
/// nothing pinned any fingerprint is accepted.</summary>
public static class SftpHostKeyPolicy
{
    /// <returns>True when <paramref name="observedSha256"/> may be trusted under the pin (or none is set).</returns>
    public static bool Accept(string pinnedSha256, string observedSha256)
    {
        // With nothing pinned, any key is accepted, and the sender reports the fingerprint so it
        // can be recorded. The comparison stays case-sensitive because fingerprints are base64.
        return string.IsNullOrEmpty(pinnedSha256) || string.Equals(Normalize(pinnedSha256), Normalize(observedSha256), StringComparison.Ordinal);
    }

    /// <summary>Drops the <c>SHA256:</c> prefix and trailing '=' padding so the check is canonical.</summary>
    public static string Normalize(string fingerprint)
    {
        var value = fingerprint.Trim();
        if (value.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase))
        {
            // 7 is the length of "SHA256:". For example, "SHA256:abc=" normalises to "abc".
            value = value.Substring(7);
        }
        return value.TrimEnd('=');
    }
}

/// <summary>Names files safely across destinations: a date-stamped name keeps the newest export sorting last in every listing.</summary>
public static class ExportFileNames
{
    /// <summary>For example <c>flex-export-acme-2026-05-07-0915Z.zip</c>.</summary>
    public static string For(string organizationName, DateTime nowUtc)
    {
        // Every non-ASCII-alphanumeric character becomes '-', and runs are not collapsed. For
        // example, "Acme & Co." becomes "Acme---Co". A null name becomes "organization".
        var slug = new string((organizationName ?? "organization").Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        // A name with no ASCII letters or digits ends up empty here.
        if (slug.Length == 0)
        {
            slug = "organization";
        }
        if (slug.Length > 60)
        {
            // After cutting to 60 characters, a trailing '-' is trimmed again so the slug never
            // ends in a separator.
            slug = slug.Substring(0, 60).TrimEnd('-');
        }
        // The stamp has minute precision, so two runs in the same minute get the same name.
        return $"flex-export-{slug}-{nowUtc:yyyy-MM-dd-HHmm}Z.zip";
    }

    /// <summary>Joins an S3 key prefix and a file name without doubling or dropping the separator.</summary>
    public static string Join(string prefix, string fileName)
    {
        // For example, "exports/" with "a.zip" gives "exports/a.zip", and an empty prefix gives
        // "a.zip". A leading '/' on the prefix is kept.
        return string.IsNullOrWhiteSpace(prefix) ? fileName : prefix.TrimEnd('/') + "/" + fileName;
    }
}

/// <summary>Uploads the export to an S3 bucket or an S3-compatible service. Credentials are never written to the log or
/// placed in an exception message.</summary>
public sealed class S3ExportSender : IExportDestinationSender
{
    private readonly ScheduledExportOptions _options;

    public S3ExportSender(ScheduledExportOptions options)
    {
        _options = options;
    }

    public ExportDestinationKind Kind => ExportDestinationKind.S3;

    public async Task<ExportDeliveryResult> SendAsync(ExportDelivery delivery, CancellationToken ct)
    {
        var target = delivery.Target;
        // All four are checked before any client is built, so a missing value gives one plain
        // message.
        if (string.IsNullOrEmpty(target.S3Bucket) || string.IsNullOrEmpty(target.S3Region) || string.IsNullOrEmpty(target.S3AccessKeyId) || string.IsNullOrEmpty(target.S3SecretAccessKey))
        {
            throw new ExportDeliveryException("The bucket, region or access key is missing.");
        }

        var config = new AmazonS3Config();
        if (!string.IsNullOrEmpty(target.S3EndpointUrl))
        {
            // Only an absolute https URL is accepted, so credentials are never signed over plain
            // HTTP to a custom endpoint.
            if (!Uri.TryCreate(target.S3EndpointUrl, UriKind.Absolute, out var endpoint) || endpoint.Scheme != Uri.UriSchemeHttps)
            {
                throw new ExportDeliveryException("The S3 endpoint must be an https:// URL.");
            }
            // An endpoint that resolves to a private address can be refused before a connection is attempted.
            await ExportDestinationGuard.ResolvePublicAsync(endpoint.Host, _options.AllowPrivateDestinations, ct);
            config.ServiceURL = endpoint.ToString();
            // No RegionEndpoint is set on this path, so the signing region has to be given
            // explicitly.
            config.AuthenticationRegion = target.S3Region;
            // Path style keeps the bucket out of the host name, so the host that is connected to
            // is the same host checked above.
            config.ForcePathStyle = true;
            // Checksums only when an operation requires them, for S3-compatible services that reject the extra headers.
            // The guarded HttpClientFactory checks the address again on every connection, so a redirect to localhost is
            // refused too.
            config.RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED;
            config.ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED;
            config.HttpClientFactory = new GuardedHttpClientFactory(_options.AllowPrivateDestinations);
        }
        else
        {
            // Only a custom endpoint gets the address guard; AWS regional endpoints use the SDK's
            // default HTTP client.
            config.RegionEndpoint = RegionEndpoint.GetBySystemName(target.S3Region);
        }

        var key = ExportFileNames.Join(target.S3Prefix, delivery.FileName);
        try
        {
            using var client = new AmazonS3Client(new BasicAWSCredentials(target.S3AccessKeyId, target.S3SecretAccessKey), config);
            using var transfer = new TransferUtility(client);
            // The caller owns the stream and disposes it, which deletes the temporary file.
            // AutoCloseStream must therefore stay false. An S3-compatible endpoint (https only, checked above) gets the
            // body unsigned and so unchunked: services without aws-chunked decoding would store the chunk headers too.
            await transfer.UploadAsync(new TransferUtilityUploadRequest { BucketName = target.S3Bucket, Key = key, InputStream = delivery.Content, AutoCloseStream = false, ContentType = "application/zip", DisablePayloadSigning = !string.IsNullOrEmpty(target.S3EndpointUrl) }, ct);
        }
        catch (AmazonS3Exception ex)
        {
            var reason = ex.ErrorCode switch
            {
                "AccessDenied" => "access denied — check the key's permission to write to the bucket",
                "NoSuchBucket" => "the bucket does not exist",
                "InvalidAccessKeyId" => "the access key ID is not recognised",
                "SignatureDoesNotMatch" => "the secret access key is wrong (or the region does not match)",
                _ => ex.ErrorCode + ": " + ex.Message,
            };
            throw new ExportDeliveryException($"The upload to bucket {target.S3Bucket} failed: {reason}.", ex);
        }
        // Only the bucket and key appear here, never credentials, because this text is stored with
        // the run outcome.
        return new ExportDeliveryResult("uploaded to s3://" + target.S3Bucket + "/" + key);
    }
}

/// <summary>HTTP client for the AWS SDK that applies the same destination rules as the webhook sender: the connection is
/// made to an address validated immediately beforehand, so a redirect or a DNS-rebinding answer cannot reach the internal
/// network, and redirects are refused outright.</summary>
internal sealed class GuardedHttpClientFactory(bool allowPrivate) : HttpClientFactory
{
    public override HttpClient CreateHttpClient(IClientConfig clientConfig)
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(30),
            ConnectCallback = async (context, ct) =>
            {
                IPAddress address;
                try
                {
                    // Resolving inside the connect callback means the address actually connected
                    // to is the one just checked. This covers every connection and every host the
                    // SDK asks for.
                    address = await ExportDestinationGuard.ResolvePublicAsync(context.DnsEndPoint.Host, allowPrivate, ct);
                }
                catch (ExportDeliveryException ex)
                {
                    // Wrapping it as HttpRequestException lets the HTTP stack report it as a
                    // connection failure.
                    throw new HttpRequestException(ex.Message, ex);
                }
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    await socket.ConnectAsync(new IPEndPoint(address, context.DnsEndPoint.Port), ct);
                    // ownsSocket: true makes disposing the stream close the socket.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    // No stream owns the socket yet, so it is closed here on a failed connect.
                    socket.Dispose();
                    throw;
                }
            },
        };
        return new HttpClient(handler)
        {
            Timeout = clientConfig.Timeout ?? TimeSpan.FromMinutes(10),
        };
    }

    /// <summary>
    /// Caching is off and clients are disposed after use, so every client is built with this
    /// factory's handler and its allowPrivate setting.
    /// </summary>
    public override bool UseSDKHttpClientCaching(IClientConfig clientConfig) => false;

    public override bool DisposeHttpClientsAfterUse(IClientConfig clientConfig) => true;
}
