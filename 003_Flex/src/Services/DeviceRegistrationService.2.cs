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
/// Stored device registration info.
/// </summary>
public class DeviceRegistrationInfo
{
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string ApiToken { get; set; } = string.Empty;
    public DateTime TokenExpires { get; set; }
    public DateTime RegisteredAt { get; set; }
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
}

/// <summary>
/// Implementation of device registration service for sync purposes.
/// </summary>
public class DeviceRegistrationService : IDeviceRegistrationService
{
    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<DeviceRegistrationService> _logger;
    private readonly ICredentialEncryptionService _encryptionService;
    private readonly string _registrationFilePath;

    // Cache to avoid repeated file reads and decryption
    private static DeviceRegistrationInfo? _cachedInfo;
    private static readonly object _lock = new();

    public DeviceRegistrationService(
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        ILogger<DeviceRegistrationService> logger,
        ICredentialEncryptionService encryptionService,
        Microsoft.Extensions.Hosting.IHostEnvironment environment)
    {
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _encryptionService = encryptionService;
        // Anchored to the content root, not the current directory.
        _registrationFilePath = Path.Combine(environment.ContentRootPath, "device_registration.json");
    }

    public string RegistrationFilePath => _registrationFilePath;

    /// <summary>
    /// A registration counts only with a non-empty token; a file holding a DeviceId but no token
    /// reads as unregistered.
    /// </summary>
    public bool IsDeviceRegistered()
    {
        var info = GetRegistrationInfo();
        if (info == null) return false;

        return !string.IsNullOrEmpty(info.ApiToken);
    }

    public DeviceRegistrationInfo? GetRegistrationInfo()
    {
        lock (_lock)
        {
            // The cache is static, so every instance in the process shares one registration;
            // ClearRegistration and SaveRegistrationInfo are the only places that replace it.
            if (_cachedInfo != null)
                return _cachedInfo;

            if (!File.Exists(_registrationFilePath))
                return null;

            try
            {
                var json = File.ReadAllText(_registrationFilePath);

                // First try to deserialize as plain JSON (for backward compatibility / first run)
                try
                {
                    // Plaintext is tried first. A file that parses as JSON with a non-empty
                    // DeviceId is treated as unencrypted, whatever the encryption service would
                    // make of it.
                    var plainInfo = System.Text.Json.JsonSerializer.Deserialize<DeviceRegistrationInfo>(json);
                    // If it parses as plain JSON and has the expected properties, it's an unencrypted file
                    // We need to encrypt it now
                    if (plainInfo != null && !string.IsNullOrEmpty(plainInfo.DeviceId))
                    {
                        _logger.LogInformation("Migrating plaintext device registration to encrypted format");
                        // The cache is set before the rewrite. If the encrypted save throws, the
                        // outer catch returns null, but later calls still get the cached plaintext
                        // info.
                        _cachedInfo = plainInfo;
                        SaveRegistrationInfoInternal(plainInfo);
                        return _cachedInfo;
                    }
                }
                catch (System.Text.Json.JsonException)
                {
                    // Not valid plain JSON, try to decrypt
                }

                // Try to decrypt the file (normal case after first save)
                string decryptedJson;
                try
                {
                    // Failing to decrypt returns null, so the device reads as unregistered. The
                    // file is left on disk and read again on the next call, because nothing was
                    // cached.
                    decryptedJson = _encryptionService.Decrypt(json);
                    // Deserialize can yield null here; a null is then returned and not cached, so
                    // the file is decrypted again on every call.
                    _cachedInfo = System.Text.Json.JsonSerializer.Deserialize<DeviceRegistrationInfo>(decryptedJson);
                    return _cachedInfo;
                }
                catch (Exception decryptEx)
                {
                    _logger.LogError(decryptEx, "Failed to decrypt device registration file — file may be corrupted or from another machine");
                    return null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read device registration info");
                return null;
            }
        }
    }

    public async Task<DeviceRegistrationResult> RegisterDeviceAsync(string registrationKey)
    {
        // The base URL comes from SyncEndpoint, not from the injected configuration.
        var baseUrl = SyncEndpoint.BaseUrl;
        if (string.IsNullOrEmpty(baseUrl))
        {
            return new DeviceRegistrationResult
            {
                Success = false,
                Error = "Sync API URL not configured. Please contact your administrator."
            };
        }

        try
        {
            var client = _httpClientFactory.CreateClient("SyncApi");
            var deviceName = Environment.MachineName;

            // This key-based flow sends no hardware fingerprint, unlike RegisterDeviceAutoAsync.
            var request = new
            {
                deviceName,
                platform = Environment.OSVersion.Platform.ToString(),
                platformVersion = "",
                registrationKey
            };

            // This call has no cancellation token, so only the client's own timeout bounds it.
            var response = await client.PostAsJsonAsync($"{baseUrl}/api/sync/register", request);
            var content = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // The server body goes to the log, while the user sees a fixed message.
                _logger.LogError("Device registration failed: {StatusCode} - {Content}", response.StatusCode, content);
                return new DeviceRegistrationResult
                {
                    Success = false,
                    Error = "Registration failed. Please check your registration key and try again."
                };
            }

            var result = System.Text.Json.JsonSerializer.Deserialize<RegistrationApiResponse>(
                content,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // A 2xx reply can still report failure through its own Success flag.
            if (result == null || !result.Success)
            {
                return new DeviceRegistrationResult
                {
                    Success = false,
                    Error = result?.Error ?? "Unknown error during registration"
                };
            }

            // Missing fields become empty strings; a missing expiry becomes one year from now, in
            // UTC.
            var info = new DeviceRegistrationInfo
            {
                DeviceId = result.DeviceId ?? string.Empty,
                DeviceName = deviceName,
                ApiToken = result.ApiToken ?? string.Empty,
                TokenExpires = result.TokenExpires ?? DateTime.UtcNow.AddYears(1),
                RegisteredAt = DateTime.UtcNow
            };

            // Any save failure lands in the generic catch below, so the user sees the
            // unexpected-error message.
            SaveRegistrationInfo(info);

            _logger.LogInformation("Device registered successfully: {DeviceId}", info.DeviceId);

            return new DeviceRegistrationResult
            {
                Success = true,
                Info = info
            };
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Network error during device registration");
            return new DeviceRegistrationResult
            {
                Success = false,
                Error = "Unable to connect to the server. Please check your network connection."
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during device registration");
            return new DeviceRegistrationResult
            {
                Success = false,
                Error = "An unexpected error occurred. Please try again."
            };
        }
    }

    /// <summary>
    /// Stable hardware fingerprint: the MAC address of the first stable (non-virtual)
    /// network adapter, physical Ethernet first. Deliberately NOT the machine name —
    /// Windows lets a user rename the PC. Falls back to the machine name when no usable
    /// adapter is found.
    /// </summary>
    public HardwareIdentity GetHardwareIdentity()
    {
        string? mac = null;
        try
        {
            // Adapters are sorted by Ethernet first, then by Id ordinally, so the same set of
            // adapters always yields the same MAC whatever order the OS lists them in.
            mac = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                         && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                         && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                         && !n.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
                         && !n.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase))
                // Prefer a physical Ethernet NIC first.
                .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 : 1)
                .ThenBy(n => n.Id, StringComparer.Ordinal)
                .Select(n => n.GetPhysicalAddress()?.ToString())
                .FirstOrDefault(a => !string.IsNullOrEmpty(a) && a != "000000000000");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read network interfaces for hardware identity");
        }

        return new HardwareIdentity
        {
            HardwareId = !string.IsNullOrEmpty(mac) ? $"MAC:{mac}" : $"HOST:{Environment.MachineName}",
            MacAddress = mac,
            MachineName = Environment.MachineName,
            OsVersion = Environment.OSVersion.ToString()
        };
    }

    /// <summary>
    /// Registers this device using the user's own login (email + password) instead of a
    /// registration key. The password is sent to the server and never stored locally.
    /// </summary>
    public async Task<DeviceRegistrationResult> RegisterDeviceAutoAsync(string userEmail, string password)
    {
        var baseUrl = SyncEndpoint.BaseUrl;
        if (string.IsNullOrEmpty(baseUrl))
        {
            return new DeviceRegistrationResult
            {
                Success = false,
                Error = "Sync API URL not configured. Please contact your administrator."
            };
        }

        try
        {
            var client = _httpClientFactory.CreateClient("SyncApi");
            var hw = GetHardwareIdentity();
            var request = new
            {
                deviceName = hw.MachineName,
                platform = Environment.OSVersion.Platform.ToString(),
                hardwareId = hw.HardwareId,
                macAddress = hw.MacAddress,
                osVersion = hw.OsVersion,
                userEmail,
                password
            };

            // 20s CTS: HttpClient's default 100s Timeout is too long
            // for a sign-in. HttpRequestException
            // (DNS, refused — server unreachable) and
            // OperationCanceledException (timeout) are caught
            // separately below and reported via NetworkError.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // The 20s timeout also covers the body read below, because that read uses the same
            // token.
            var response = await client.PostAsJsonAsync($"{baseUrl}/api/sync/register-auto", request, cts.Token);

            // 404/405 = server without the route yet; the caller can fall back to the
            // key flow. 401 = bad credentials.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound
             || response.StatusCode == System.Net.HttpStatusCode.MethodNotAllowed)
            {
                _logger.LogWarning("Server does not support automatic device registration yet (HTTP {Status})",
                    (int)response.StatusCode);
                // NotSupported is set with no Error text, so callers must check the flag and not
                // the message.
                return new DeviceRegistrationResult { Success = false, NotSupported = true };
            }

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                return new DeviceRegistrationResult { Success = false, InvalidCredentials = true,
                    Error = "Invalid credentials." };
            }

            var content = await response.Content.ReadAsStringAsync(cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Automatic device registration failed: {StatusCode} - {Content}", response.StatusCode, content);
                return new DeviceRegistrationResult
                {
                    Success = false,
                    Error = "Device registration failed. Please contact your administrator."
                };
            }

            var result = System.Text.Json.JsonSerializer.Deserialize<RegistrationApiResponse>(
                content,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (result == null || !result.Success)
            {
                return new DeviceRegistrationResult
                {
                    Success = false,
                    Error = result?.Error ?? "Unknown error during registration"
                };
            }

            var info = new DeviceRegistrationInfo
            {
                DeviceId = result.DeviceId ?? string.Empty,
                DeviceName = hw.MachineName,
                ApiToken = result.ApiToken ?? string.Empty,
                TokenExpires = result.TokenExpires ?? DateTime.UtcNow.AddYears(1),
                RegisteredAt = DateTime.UtcNow
            };

            SaveRegistrationInfo(info);

            _logger.LogInformation("Device auto-registered as {DeviceId} (hardware {HardwareId})",
                info.DeviceId, hw.HardwareId);

            return new DeviceRegistrationResult { Success = true, Info = info };
        }
        catch (HttpRequestException ex)
        {
            // DNS failure, connection refused — the server is unreachable.
            _logger.LogWarning(ex, "Network error during automatic device registration");
            return new DeviceRegistrationResult
            {
                Success = false,
                NetworkError = true,
                Error = "Unable to connect to the server. Please check your network connection."
            };
        }
        catch (OperationCanceledException ex)
        {
            // Our 20s CTS fired before the server answered.
            _logger.LogWarning(ex, "Timeout during automatic device registration");
            return new DeviceRegistrationResult
            {
                Success = false,
                NetworkError = true,
                Error = "The server took too long to respond. Please check your network connection."
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during automatic device registration");
            return new DeviceRegistrationResult
            {
                Success = false,
                Error = "An unexpected error occurred. Please try again."
            };
        }
    }

    /// <summary>
    /// The revocation flag file is left in place; DeviceResetCheck deletes it separately.
    /// </summary>
    public void ClearRegistration()
    {
        lock (_lock)
        {
            // The cache is cleared under the lock before the file is deleted, so no reader can
            // pick up the stale entry in between.
            _cachedInfo = null;
            if (File.Exists(_registrationFilePath))
            {
                File.Delete(_registrationFilePath);
            }
        }
    }

    /// <summary>
    /// The file is written before the cache is updated. A failed write therefore leaves the old
    /// cached info in place.
    /// </summary>
    private void SaveRegistrationInfo(DeviceRegistrationInfo info)
    {
        lock (_lock)
        {
            SaveRegistrationInfoInternal(info);
            _cachedInfo = info;
        }
    }

    /// <summary>
    /// Writes the registration file, encrypted.
    /// </summary>
    private void SaveRegistrationInfoInternal(DeviceRegistrationInfo info)
    {
        // The JSON uses the default casing, which matches the plaintext-migration parse in
        // GetRegistrationInfo.
        var json = System.Text.Json.JsonSerializer.Serialize(info, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        var encrypted = _encryptionService.Encrypt(json);
        File.WriteAllText(_registrationFilePath, encrypted);
    }

    /// <summary>
    /// Refreshes the device API token with the sync server.
    /// </summary>
    public async Task<bool> RefreshTokenAsync()
    {
        var baseUrl = SyncEndpoint.BaseUrl;
        if (string.IsNullOrEmpty(baseUrl))
            return false;

        var currentInfo = GetRegistrationInfo();

        if (currentInfo == null || string.IsNullOrEmpty(currentInfo.ApiToken))
            return false; // Device not registered — nothing to refresh

        try
        {
            var client = _httpClientFactory.CreateClient("SyncApi");
            // The token is set on the default headers of a factory-created client; those headers
            // are not shared with other clients the factory creates.
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", currentInfo.ApiToken);

            var response = await client.PostAsync($"{baseUrl}/api/sync/refresh-token", null);

            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                // A revoked device gets the flag file; any other failure is just logged.
                if (DeviceRevocationFlag.IsRevocationResponse(response.StatusCode, body))
                    DeviceRevocationFlag.Write(_registrationFilePath, currentInfo.DeviceName, _logger);
                else
                    _logger.LogWarning("Token refresh failed with status {StatusCode}", response.StatusCode);
                return false;
            }

            var content = await response.Content.ReadAsStringAsync();
            var result = System.Text.Json.JsonSerializer.Deserialize<RegistrationApiResponse>(
                content,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // A reply without a token is treated as failure, so the stored token is never
            // overwritten with an empty one.
            if (result == null || !result.Success || string.IsNullOrEmpty(result.ApiToken))
            {
                _logger.LogWarning("Token refresh returned unsuccessful result");
                return false;
            }

            // Fields the server leaves out keep their stored values; DeviceName and RegisteredAt
            // always carry over unchanged.
            var updated = new DeviceRegistrationInfo
            {
                DeviceId = result.DeviceId ?? currentInfo.DeviceId,
                DeviceName = currentInfo.DeviceName,
                ApiToken = result.ApiToken,
                TokenExpires = result.TokenExpires ?? currentInfo.TokenExpires,
                RegisteredAt = currentInfo.RegisteredAt
            };

            SaveRegistrationInfo(updated);

            _logger.LogInformation("Device token refreshed successfully, new expiry: {Expiry}", updated.TokenExpires);
            return true;
        }
        catch (HttpRequestException ex)
        {
            // Best-effort: a network failure is only a warning; it is retried on the next login.
            _logger.LogWarning(ex, "Network error during token refresh — will retry on next login");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during token refresh");
            return false;
        }
    }

    private class RegistrationApiResponse
    {
        public bool Success { get; set; }
        public string? DeviceId { get; set; }
        public string? ApiToken { get; set; }
        public DateTime? TokenExpires { get; set; }
        public string? Error { get; set; }
    }
}
