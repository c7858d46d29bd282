using System.Net.Http.Json;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Stable hardware fingerprint of this machine. HardwareId is derived from the first
/// stable MAC address; on a single-NIC machine it never changes.
/// </summary>
public class HardwareIdentity
{
    public string HardwareId { get; set; } = string.Empty;  // "MAC:AABBCCDDEEFF", or "HOST:<machine>" if no NIC
    public string? MacAddress { get; set; }                 // no separators
    public string MachineName { get; set; } = string.Empty;
    public string OsVersion { get; set; } = string.Empty;
}

/// <summary>
/// Result of device registration attempt.
/// </summary>
public class DeviceRegistrationResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public DeviceRegistrationInfo? Info { get; set; }

    /// <summary>True only when the server replied 404/405 — i.e. it does not yet
    /// implement /api/sync/register-auto.</summary>
    public bool NotSupported { get; set; }

    /// <summary>True when the server could not be reached or did not answer in time.</summary>
    public bool NetworkError { get; set; }

    /// <summary>True when the server rejected the supplied login.</summary>
    public bool InvalidCredentials { get; set; }

    /// <summary>The server's machine code for a refusal, when it sent one.</summary>
    public string? Code { get; set; }

    /// <summary>True when the login was right but the account must pass two-factor first.</summary>
    public bool TwoFactorRequired { get; set; }

    /// <summary>True when the account must set up two-factor before a device can register.</summary>
    public bool TwoFactorSetupRequired { get; set; }

    /// <summary>The server's holding ticket for the pending two-factor step.</summary>
    public string? TwoFactorTicket { get; set; }

    /// <summary>One-time proof issued by the server after the second factor.</summary>
    public string? TwoFactorProof { get; set; }
}
