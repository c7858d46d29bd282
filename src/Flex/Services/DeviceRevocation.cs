using System;
using System.IO;
using System.Net;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// Local "this device has been revoked" marker.
    ///
    /// A revoked device's authenticated requests come back <c>401</c> with
    /// <c>{"error":"device_revoked", ...}</c>.
    ///
    /// Left alone, the device would keep retrying the dead token forever.
    /// Instead, the moment a 401 is parsed as a revocation the client writes
    /// <see cref="FileName"/> next to device_registration.json.
    ///
    /// Recovery is deliberately destructive — local data is archived to a
    /// timestamped folder and the device continues as a fresh install. The
    /// actual reset is performed at startup by <see cref="DeviceResetCheck"/>,
    /// which treats this marker as a trigger on its own, without asking the
    /// server.
    ///
    /// The flag is written flight-recorder style: the first one wins (an
    /// existing file is left untouched) and a lost write never crashes the
    /// request that detected the revocation.
    /// </summary>
    public static class DeviceRevocationFlag
    {
        public const string FileName = "device_revoked.flag";

        /// <summary>The <c>error</c> value the server sends in its 401 JSON for a revoked device.</summary>
        public const string ErrorCode = "device_revoked";

        /// <summary>
        /// The <c>error</c> value the server sends for a SUPERSEDED device token —
        /// a different token claiming a hardware id already bound to a live device.
        /// Deliberately a distinct marker from <see cref="ErrorCode"/>: the device
        /// is NOT revoked — see <see cref="IsSupersededResponse"/>.
        /// </summary>
        public const string SupersededErrorCode = "device_token_superseded";

        /// <summary>Absolute path of the marker file that sits beside <paramref name="registrationFilePath"/>.</summary>
        public static string PathFor(string registrationFilePath)
        {
            // Example: "C:\app\device_registration.json" gives "C:\app\device_revoked.flag". A
            // bare file name has an empty directory part, so the marker is resolved against the
            // current working directory.
            return Path.Combine(
                Path.GetDirectoryName(registrationFilePath) ?? string.Empty,
                FileName);
        }

        /// <summary>
        /// True when an HTTP 401 <paramref name="responseBody"/> is the server's
        /// structured revocation response — i.e. the body carries the
        /// <c>device_revoked</c> error code. A plain expired/invalid-token 401
        /// (e.g. <c>{"error":"Invalid API token"}</c>) returns <c>false</c>.
        /// </summary>
        public static bool IsRevocationResponse(HttpStatusCode statusCode, string? responseBody)
        {
            // A case-insensitive substring match anywhere in the body, with no JSON parsing. A
            // non-401 status always gives false. "device_revoked" is not a substring of
            // "device_token_superseded", so a superseded reply never counts as a revocation.
            return statusCode == HttpStatusCode.Unauthorized
                && !string.IsNullOrEmpty(responseBody)
                && responseBody.Contains(ErrorCode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when an HTTP 401 <paramref name="responseBody"/> is the server's
        /// structured SUPERSEDED response (<see cref="SupersededErrorCode"/>): this
        /// device's token is stale because a different token now claims its
        /// hardware id. The device is not revoked.
        /// </summary>
        public static bool IsSupersededResponse(HttpStatusCode statusCode, string? responseBody)
        {
            // The same substring rule as IsRevocationResponse; a revoked reply never matches this
            // code.
            return statusCode == HttpStatusCode.Unauthorized
                && !string.IsNullOrEmpty(responseBody)
                && responseBody.Contains(SupersededErrorCode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True when the marker file is present.</summary>
        public static bool Exists(string registrationFilePath) => File.Exists(PathFor(registrationFilePath));

        /// <summary>
        /// Writes the marker (first write wins — an existing marker is left
        /// untouched) and logs an Error. Never throws: crashing the app over a
        /// lost marker file would be far worse than one repeated Error line.
        /// </summary>
        public static void Write(string registrationFilePath, string deviceName, ILogger logger)
        {
            string path = PathFor(registrationFilePath);
            try
            {
                // An existing marker keeps its original detection time and device. The Error below
                // is still logged on every call.
                if (!File.Exists(path))
                {
                    // Two "key=value" lines; the time is UTC in the round-trip "O" format.
                    File.WriteAllText(path,
                        "revokedDetectedUtc=" + DateTime.UtcNow.ToString("O") + "\n" +
                        $"device={deviceName}\n");
                }
                logger.LogError(
                    "Sync server rejected this device as REVOKED ({Device}). Sync stopped; " +
                    "local data will be archived and the registration cleared on the next start. Flag: {Flag}",
                    deviceName, path);
            }
            catch (Exception ex)
            {
                // Reached when the check or the write fails; the caller's request continues and
                // only this Error records the revocation.
                logger.LogError(ex,
                    "Sync server rejected this device as REVOKED ({Device}) but the marker file could not be written to {Flag}",
                    deviceName, path);
            }
        }

        /// <summary>Removes the marker. Called only once the reset has actually run.</summary>
        public static void Delete(string registrationFilePath)
        {
            string path = PathFor(registrationFilePath);
            // A missing marker is a no-op.
            if (File.Exists(path))
                File.Delete(path);
        }
    }

    /// <summary>
    /// Thrown for a revoked device. The message is user-facing.
    /// </summary>
    public class DeviceRevokedException : Exception
    {
        public DeviceRevokedException(string deviceName)
            : base($"This device ({deviceName}) has been revoked on the sync server. Sync stopped.")
        {
            // Kept separately so callers can read the device without parsing the user-facing
            // message.
            DeviceName = deviceName;
        }

        public string DeviceName { get; }
    }
}
