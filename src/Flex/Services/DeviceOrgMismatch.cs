using System;
using System.Net;

namespace Flex.Services
{
    /// <summary>
    /// The sync server refuses a device for an organization it is not registered to (or a device
    /// whose registration has no organization) with <c>403</c> and the error code
    /// <see cref="ErrorCode"/> in its JSON body. Unlike a revocation the device stays valid: an
    /// administrator fixes the device's organization, or the install registers again.
    /// </summary>
    public static class DeviceOrgMismatch
    {
        /// <summary>The error code the server sends for a device/organization mismatch.</summary>
        public const string ErrorCode = "device_org_mismatch";

        /// <summary>
        /// True when an HTTP 403 <paramref name="responseBody"/> carries <see cref="ErrorCode"/>
        /// (a case-insensitive match anywhere in the body, like the revocation check).
        /// </summary>
        public static bool IsMismatchResponse(HttpStatusCode statusCode, string? responseBody)
        {
            return statusCode == HttpStatusCode.Forbidden
                && !string.IsNullOrEmpty(responseBody)
                && responseBody.Contains(ErrorCode, StringComparison.OrdinalIgnoreCase);
        }
    }
}
