namespace Flex.Api.Authentication;

/// <summary>Decides whether a device token and a user-session token may call the API together.</summary>
public interface IAppDeviceCallerVerifier
{
    /// <summary>
    /// Refusals and outages come back as a failed AppDeviceCaller rather than as exceptions; read
    /// Ok to tell them apart.
    /// </summary>
    Task<AppDeviceCaller> VerifyAsync(string deviceToken, string userToken, CancellationToken ct = default);
}
