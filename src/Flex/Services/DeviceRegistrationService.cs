using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Info stored in device_registration.json after successful registration
/// </summary>
public class DeviceRegistrationInfo
{
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string ApiToken { get; set; } = string.Empty;
    public DateTime TokenExpires { get; set; }
    public DateTime RegisteredAt { get; set; }
    public string? HardwareId { get; set; }
}

/// <summary>
/// Service for managing device registration with the central sync server
/// </summary>
public class DeviceRegistrationService : IDeviceRegistrationService
{
    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<DeviceRegistrationService> _logger;
    private readonly ICredentialEncryptionService _encryptionService;
    private readonly string _registrationFilePath;

    // Static stores keyed by the registration file path. Every instance that uses the same registration file
    // shares one entry, while different data directories keep separate registrations.
    private static readonly Dictionary<string, DeviceRegistrationInfo> _cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Monitor locks are re-entrant on the same thread, so ClearRegistrationIfToken can hold this
    /// lock and still call GetRegistrationInfo and ClearRegistration, which take it again. A
    /// non-reentrant lock here would deadlock that path.
    /// </summary>
    private static readonly object _lock = new();

    // Static refresh gate, so refreshes started from different instances in the process run one at a time.
    private static readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>
    /// Gets the registration info cached for this registration file.
    /// </summary>
    private DeviceRegistrationInfo? _cachedInfo
    {
        // Every read and write of this property happens while _lock is held. The Dictionary itself
        // does no synchronisation, so a new caller must take _lock first.
        get => _cache.TryGetValue(_registrationFilePath, out var info) ? info : null;
        // A null assignment clears only this file's entry, never another one's.
        set
        {
            if (value is null)
            {
                _cache.Remove(_registrationFilePath);
            }
            else
            {
                _cache[_registrationFilePath] = value;
            }
        }
    }

    /// <summary>
    /// Response from the registration API
    /// </summary>
    private class RegistrationApiResponse
    {
        public bool Success { get; set; }
        public string? DeviceId { get; set; }
        public string? ApiToken { get; set; }
        public DateTime? TokenExpires { get; set; }
        public string? Error { get; set; }
        /// <summary>Machine-readable code returned alongside an error.</summary>
        public string? Code { get; set; }
        /// <summary>Holding ticket returned with code two_factor_required.</summary>
        public string? TwoFactorTicket { get; set; }
        /// <summary>One-time proof returned after a successful second factor.</summary>
        public string? TwoFactorProof { get; set; }
    }

    public DeviceRegistrationService(
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        ILogger<DeviceRegistrationService> logger,
        ICredentialEncryptionService encryptionService,
        IHostEnvironment environment)
    {
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _encryptionService = encryptionService;
        // This path is also the key into the static cache. Instances with the same content root
        // share one cached record.
        _registrationFilePath = Path.Combine(environment.ContentRootPath, "device_registration.json");
    }

    public string RegistrationFilePath => _registrationFilePath;

    /// <summary>
    /// Checks if this device has been registered with a valid token
    /// </summary>
    public bool IsDeviceRegistered()
    {
        var info = GetRegistrationInfo();
        // A record with an empty token counts as unregistered.
        return info is not null && !string.IsNullOrEmpty(info.ApiToken);
    }

    /// <summary>
    /// Gets the registration info if the device is registered, null otherwise
    /// </summary>
    public DeviceRegistrationInfo? GetRegistrationInfo()
    {
        lock (_lock)
        {
            if (_cachedInfo is not null)
            {
                return _cachedInfo;
            }

            if (!File.Exists(_registrationFilePath))
            {
                return null;
            }

            try
            {
                var rawContent = File.ReadAllText(_registrationFilePath);

                // Try plaintext first (migration path)
                try
                {
                    // No case-insensitive option is needed here, because the file is written by
                    // JsonSerializer.Serialize with the same default property names.
                    var plaintextInfo = JsonSerializer.Deserialize<DeviceRegistrationInfo>(rawContent);
                    // Encrypted content normally fails to parse here and throws JsonException.
                    // JSON that parses but has an empty DeviceId also falls through to decryption
                    // rather than being accepted.
                    if (plaintextInfo is not null && !string.IsNullOrEmpty(plaintextInfo.DeviceId))
                    {
                        // Successfully parsed as plaintext - migrate to encrypted
                        _logger.LogInformation("Migrating plaintext device registration to encrypted format");
                        _cachedInfo = plaintextInfo;
                        // The internal writer is used so that migration does not delete the reset
                        // stash. It is only a format change, not a new registration. The next read
                        // takes the decrypt path.
                        SaveRegistrationInfoInternal(plaintextInfo);
                        return _cachedInfo;
                    }
                }
                catch (JsonException)
                {
                    // Not plaintext - try to decrypt
                }

                // Try to decrypt the file
                try
                {
                    var decrypted = _encryptionService.Decrypt(rawContent);
                    // If the decrypted text is JSON null, assigning null removes the cache entry
                    // and the method returns null.
                    _cachedInfo = JsonSerializer.Deserialize<DeviceRegistrationInfo>(decrypted);
                    return _cachedInfo;
                }
                catch (Exception decryptEx)
                {
                    // A failure is not cached. Every later call re-reads the file and tries again,
                    // and a corrupt file is left in place.
                    _logger.LogError(
                        decryptEx,
                        "Failed to decrypt device registration file — file may be corrupted or from another machine");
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

    /// <summary>
    /// Registers this device with the central sync server
    /// </summary>
    public async Task<DeviceRegistrationResult> RegisterDeviceAsync(string registrationKey)
    {
        var syncBaseUrl = SyncEndpoint.BaseUrl;
        if (string.IsNullOrEmpty(syncBaseUrl))
        {
            return new DeviceRegistrationResult
            {
                Success = false,
                Error = "Sync API URL not configured. Please contact your administrator."
            };
        }

        try
        {
            var httpClient = _httpClientFactory.CreateClient("SyncApi");

            var deviceName = Environment.MachineName;

            // An empty hardwareId is sent, and the record saved below carries no HardwareId.
            // GetHardwareIdentity therefore later treats this registration as one made before
            // identifiers were recorded and reports the machine-derived identifier.
            var registrationData = new
            {
                deviceName,
                platform = Environment.OSVersion.Platform.ToString(),
                hardwareId = "",
                registrationKey = registrationKey
            };

            var response = await httpClient.PostAsJsonAsync(
                $"{syncBaseUrl}/api/sync/register",
                registrationData);

            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError(
                    "Device registration failed: {StatusCode} - {Content}",
                    response.StatusCode,
                    responseContent);

                return new DeviceRegistrationResult
                {
                    Success = false,
                    Error = "Registration failed. Please check your registration key and try again."
                };
            }

            // Case-insensitive binding lets camelCase fields in the server reply fill these
            // PascalCase properties.
            var result = JsonSerializer.Deserialize<RegistrationApiResponse>(responseContent, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (result is null || !result.Success)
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
                DeviceName = deviceName,
                ApiToken = result.ApiToken ?? string.Empty,
                TokenExpires = result.TokenExpires ?? DateTime.UtcNow.AddYears(1),
                RegisteredAt = DateTime.UtcNow
            };

            SaveRegistrationInfo(info);

            _logger.LogInformation("Device registered successfully: {DeviceId}", info.DeviceId);

            return new DeviceRegistrationResult
            {
                Success = true,
                Info = info
            };
        }
        catch (HttpRequestException httpEx)
        {
            _logger.LogError(httpEx, "Network error during device registration");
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
    /// Whether this device's registration should stay tied to this install rather than to the machine.
    /// Defaults by OS: personal devices (Android, iOS, iPadOS) get a per-install identity; other platforms keep
    /// the MAC-derived identity. The config key wins either way.
    /// </summary>
    public bool UsesPerInstallHardwareId
    {
        get
        {
            // A missing key yields null, which selects the OS default. An explicit false keeps a
            // phone machine-bound.
            var configured = _configuration.GetValue<bool?>(PerInstallHardwareIdKey);
            // IsIOS() is true for iOS and iPadOS.
            return configured ?? (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS());
        }
    }

    /// <summary>The configuration key that overrides the per-install/machine-bound default.</summary>
    public const string PerInstallHardwareIdKey = "Device:PerInstallHardwareId";

    /// <summary>
    /// Pure core of <see cref="GetHardwareIdentity"/>: decide which hardware identifier to register with. An
    /// existing registration always wins so devices already registered on the server keep their identifier.
    /// </summary>
    public static string ChooseHardwareId(
        string? registeredHardwareId,
        bool hasRegistration,
        bool perInstall,
        Func<string> installId,
        string legacyHardwareId,
        string? resetHardwareId = null)
    {
        // An existing registration always wins — devices already registered keep their identifier.
        if (!string.IsNullOrEmpty(registeredHardwareId))
        {
            return registeredHardwareId;
        }

        // Registration exists but was written before the identifier was recorded: keep the machine-derived
        // identifier, which is what the record was created with.
        if (hasRegistration)
        {
            return legacyHardwareId;
        }

        // An unregistered device that was registered before gets back the identifier the server knows it by,
        // so it adopts that registration instead of creating a duplicate beside it.
        if (!string.IsNullOrEmpty(resetHardwareId))
        {
            return resetHardwareId;
        }

        // The install id is produced only on this branch, so a registered or machine-bound device
        // never calls GetOrCreate. Example: perInstall true with no stash gives "INSTALL:"
        // followed by the install id.
        return perInstall ? $"INSTALL:{installId()}" : legacyHardwareId;
    }

    /// <summary>
    /// If the registration path has no directory part, the current directory is used.
    /// </summary>
    private string DataDirectory =>
        Path.GetDirectoryName(_registrationFilePath) ?? ".";

    /// <summary>
    /// Records which identifier the device registered with, before its registration is thrown away. The next
    /// registration reads it back and re-registers under that same identifier, so the server adopts the
    /// existing device instead of creating a duplicate.
    /// </summary>
    public void RememberHardwareIdForReset()
    {
        var info = GetRegistrationInfo();
        // Nothing is remembered for a device that has no record, or whose record has no token.
        if (info is null || string.IsNullOrEmpty(info.ApiToken))
        {
            return;
        }

        // Prefer what the registration was actually made under; fall back to this machine's derived identifier
        // for a registration recorded before that was stored.
        var hardware = !string.IsNullOrEmpty(info.HardwareId)
            ? info.HardwareId
            : GetMachineHardwareIdentity().HardwareId;

        // The stash sits beside the registration file, in the same data directory.
        DeviceInstallId.SaveResetHardwareId(DataDirectory, hardware, _logger);
    }

    /// <summary>
    /// Builds the hardware identity the device registers with. An existing registration keeps its identifier;
    /// an unregistered device gets a remembered reset identifier, an installation-bound one on a personal
    /// device (see <see cref="UsesPerInstallHardwareId"/>), or the machine-derived one otherwise.
    /// </summary>
    public HardwareIdentity GetHardwareIdentity()
    {
        var identity = GetMachineHardwareIdentity();
        var existing = GetRegistrationInfo();

        identity.HardwareId = ChooseHardwareId(
            existing?.HardwareId,
            existing is not null && !string.IsNullOrEmpty(existing.ApiToken),
            UsesPerInstallHardwareId,
            () => DeviceInstallId.GetOrCreate(DataDirectory, _logger),
            identity.HardwareId,
            // Only for an unregistered device: a holder of a registration has an identifier of its own.
            existing is null ? DeviceInstallId.ReadResetHardwareId(DataDirectory, _logger) : null);

        return identity;
    }

    private HardwareIdentity GetMachineHardwareIdentity()
    {
        var identity = new HardwareIdentity();

        // A stable machine-derived identifier.
        string? macAddress = null;
        try
        {
            // Ethernet sorts before other types, then by interface Id ordinal, so the same adapter
            // wins on every run. Example: with Wi-Fi and Ethernet both up, the Ethernet MAC is
            // used.
            macAddress = NetworkInterface.GetAllNetworkInterfaces()
                .Where(static n =>
                    n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType is not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel
                    && !n.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
                    && !n.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase))
                .OrderBy(static n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 : 1)
                .ThenBy(static n => n.Id, StringComparer.Ordinal)
                // Interfaces whose MAC is zeroed or locally administered are not hardware identities; ignore
                // them rather than identifying this device as 000000000000.
                .Select(static n => n.GetPhysicalAddress()?.ToString())
                .FirstOrDefault(IsUsableHardwareMac);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read network interfaces for hardware identity");
        }

        identity.MacAddress = macAddress;
        // Example: MAC "3C0000000001" becomes "MAC:3C0000000001". With no usable MAC, the machine
        // name is used, as in "HOST:" plus the name.
        identity.HardwareId = !string.IsNullOrEmpty(macAddress) ? $"MAC:{macAddress}" : $"HOST:{Environment.MachineName}";
        identity.MachineName = Environment.MachineName;
        identity.OsVersion = Environment.OSVersion.ToString();
        return identity;
    }

    /// <summary>
    /// True only for a real hardware MAC: 12 hex digits, not all zeros, and not locally administered (the bit
    /// hypervisors stamp on the virtual addresses they hand out). Anything else is rejected so a machine with
    /// no usable physical interface falls back to the host name.
    /// </summary>
    public static bool IsUsableHardwareMac(string? mac)
    {
        // Uri.IsHexDigit accepts upper and lower case. A 20-byte or 8-byte address fails the
        // length check.
        if (string.IsNullOrEmpty(mac) || mac.Length != 12
            || !mac.All(Uri.IsHexDigit)
            || mac.All(static c => c == '0'))
        {
            return false;
        }

        // Second-least-significant bit of the first octet marks a locally administered address.
        return (Convert.ToByte(mac[..2], 16) & 0x02) == 0;
    }

    /// <summary>
    /// Automatically registers this device using the signing-in user's own credentials — no manual code
    /// step. The sync server checks the credentials.
    /// </summary>
    public async Task<DeviceRegistrationResult> RegisterDeviceAutoAsync(string userEmail, string password)
    {
        var syncBaseUrl = SyncEndpoint.BaseUrl;
        if (string.IsNullOrEmpty(syncBaseUrl))
        {
            return new DeviceRegistrationResult
            {
                Success = false,
                Error = "Sync API URL not configured. Please contact your administrator."
            };
        }

        try
        {
            var httpClient = _httpClientFactory.CreateClient("SyncApi");

            // The identity is computed once and stored with the record. A later
            // GetHardwareIdentity then returns this same identifier through the first rule of
            // ChooseHardwareId.
            var hardware = GetHardwareIdentity();

            var registrationData = new
            {
                deviceName = hardware.MachineName,
                platform = Environment.OSVersion.Platform.ToString(),
                hardwareId = hardware.HardwareId,
                macAddress = hardware.MacAddress,
                osVersion = hardware.OsVersion,
                userEmail,
                password
            };

            // Bound the request, so an unreachable server does not leave the sign-in page waiting indefinitely.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var response = await httpClient.PostAsJsonAsync(
                $"{syncBaseUrl}/api/sync/register-auto",
                registrationData,
                cts.Token);

            // The endpoint is absent on older deployments. Flag that explicitly so the caller can stop
            // retrying.
            if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.MethodNotAllowed)
            {
                _logger.LogWarning("Server does not support automatic device registration yet (HTTP {Status})", (int)response.StatusCode);
                return new DeviceRegistrationResult { Success = false, NotSupported = true };
            }

            var responseContent = await response.Content.ReadAsStringAsync(cts.Token);

            // A holding ticket or a setup code needs its own flow, so route them before the generic
            // invalid-credentials handling below.
            var twoFactor = TwoFactorRefusal(responseContent);
            if (twoFactor is not null)
            {
                return twoFactor;
            }

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // The server's refusal code is passed on so the caller can distinguish causes.
                // Unknown codes fall back to the generic message.
                var refusalCode = RefusalCode(responseContent);
                return new DeviceRegistrationResult
                {
                    Success = false,
                    InvalidCredentials = true,
                    Code = refusalCode,
                    Error = SignInRefusal.Message(refusalCode) ?? "Invalid credentials."
                };
            }

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError(
                    "Automatic device registration failed: {StatusCode} - {Content}",
                    response.StatusCode,
                    responseContent);

                return new DeviceRegistrationResult
                {
                    Success = false,
                    Error = "Device registration failed. Please contact your administrator."
                };
            }

            // A success status with a non-JSON body throws here and is reported through the
            // generic unexpected-error branch.
            var result = JsonSerializer.Deserialize<RegistrationApiResponse>(
                responseContent,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (result is null || !result.Success)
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
                DeviceName = hardware.MachineName,
                ApiToken = result.ApiToken ?? string.Empty,
                TokenExpires = result.TokenExpires ?? DateTime.UtcNow.AddYears(1),
                RegisteredAt = DateTime.UtcNow,
                HardwareId = hardware.HardwareId
            };

            SaveRegistrationInfo(info);

            _logger.LogInformation(
                "Device auto-registered as {DeviceId} (hardware {HardwareId})",
                info.DeviceId,
                hardware.HardwareId);

            return new DeviceRegistrationResult { Success = true, Info = info };
        }
        catch (HttpRequestException httpEx)
        {
            _logger.LogWarning(httpEx, "Network error during automatic device registration");
            return new DeviceRegistrationResult
            {
                Success = false,
                NetworkError = true,
                Error = "Unable to connect to the server. Please check your network connection."
            };
        }
        catch (OperationCanceledException ex)
        {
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
    /// Completes an automatic registration that was held for two-factor confirmation, using the ticket from
    /// <see cref="RegisterDeviceAutoAsync"/>.
    /// </summary>
    public async Task<DeviceRegistrationResult> CompleteAutoRegistrationAsync(
        string twoFactorTicket, string? code, string? recoveryCode)
    {
        var syncBaseUrl = SyncEndpoint.BaseUrl;
        if (string.IsNullOrEmpty(syncBaseUrl))
        {
            return new DeviceRegistrationResult
            {
                Success = false,
                Error = "Sync API URL not configured. Please contact your administrator."
            };
        }

        try
        {
            var httpClient = _httpClientFactory.CreateClient("SyncApi");

            // The same hardware identity is sent as with the request that produced the ticket.
            var hardware = GetHardwareIdentity();

            var payload = new
            {
                deviceName = hardware.MachineName,
                platform = Environment.OSVersion.Platform.ToString(),
                hardwareId = hardware.HardwareId,
                macAddress = hardware.MacAddress,
                osVersion = hardware.OsVersion,
                twoFactorTicket,
                code,
                recoveryCode
            };

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var response = await httpClient.PostAsJsonAsync(
                $"{syncBaseUrl}/api/sync/register-auto/complete", payload, cts.Token);

            var responseContent = await response.Content.ReadAsStringAsync(cts.Token);

            RegistrationApiResponse? result = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(responseContent))
                {
                    // An empty or whitespace body is not parsed and leaves result null without a
                    // warning.
                    result = JsonSerializer.Deserialize<RegistrationApiResponse>(
                        responseContent,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
            }
            catch (JsonException parseEx)
            {
                _logger.LogWarning(parseEx, "Non-JSON reply from register-auto/complete: {StatusCode}",
                    (int)response.StatusCode);
            }

            // With no parsable body, a 5xx is marked as a network error so it can be retried. A
            // 4xx without a body falls through to the refusal below with the generic message.
            if (result is null && (int)response.StatusCode >= 500)
            {
                return new DeviceRegistrationResult
                {
                    Success = false,
                    NetworkError = true,
                    Error = $"Unexpected response from server ({(int)response.StatusCode})."
                };
            }

            if (!response.IsSuccessStatusCode || result is null || !result.Success)
            {
                _logger.LogWarning("Two-factor device registration refused: {StatusCode} {Code}",
                    (int)response.StatusCode, result?.Code);

                return new DeviceRegistrationResult
                {
                    Success = false,
                    // The refusal code lets the caller decide how to handle the refusal.
                    Code = result?.Code,
                    TwoFactorSetupRequired = result?.Code == "two_factor_setup_required",
                    Error = result?.Error ?? "Device registration failed. Please contact your administrator."
                };
            }

            var info = new DeviceRegistrationInfo
            {
                DeviceId = result.DeviceId ?? string.Empty,
                DeviceName = hardware.MachineName,
                ApiToken = result.ApiToken ?? string.Empty,
                TokenExpires = result.TokenExpires ?? DateTime.UtcNow.AddYears(1),
                RegisteredAt = DateTime.UtcNow,
                HardwareId = hardware.HardwareId
            };

            SaveRegistrationInfo(info);

            _logger.LogInformation(
                "Device auto-registered as {DeviceId} (hardware {HardwareId}) after two-factor",
                info.DeviceId,
                hardware.HardwareId);

            return new DeviceRegistrationResult
            {
                Success = true,
                Info = info,
                // One-time proof issued by the server after the second factor.
                TwoFactorProof = result.TwoFactorProof
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            _logger.LogWarning(ex, "Network error completing two-factor device registration");
            return new DeviceRegistrationResult
            {
                Success = false,
                NetworkError = true,
                Error = "Unable to connect to the server. Please check your network connection."
            };
        }
    }

    private static string? RefusalCode(string responseContent)
    {
        try
        {
            return JsonSerializer.Deserialize<RegistrationApiResponse>(
                responseContent, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })?.Code;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Recognises a holding ticket or a setup code in the server's reply; these share a status with a
    /// credential failure, so the body has to be inspected to tell them apart. Returns null for anything else,
    /// which lets the existing invalid-credentials handling run unchanged.
    /// </summary>
    private static DeviceRegistrationResult? TwoFactorRefusal(string responseContent)
    {
        RegistrationApiResponse? result;
        try
        {
            result = JsonSerializer.Deserialize<RegistrationApiResponse>(
                responseContent, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException)
        {
            return null;
        }

        return result?.Code switch
        {
            // A ticket code without the ticket itself cannot be completed, so it is not routed as a challenge.
            "two_factor_required" when !string.IsNullOrEmpty(result.TwoFactorTicket) =>
                new DeviceRegistrationResult
                {
                    Success = false,
                    TwoFactorRequired = true,
                    Code = result.Code,
                    TwoFactorTicket = result.TwoFactorTicket,
                    Error = result.Error
                },
            "two_factor_setup_required" => new DeviceRegistrationResult
            {
                Success = false,
                TwoFactorSetupRequired = true,
                Code = result.Code,
                Error = result.Error
            },
            _ => null
        };
    }

    /// <summary>
    /// Unconditionally removes the registration file. Used for actions the user explicitly takes (sign out,
    /// settings reset) where there is no refused token to compare against.
    /// </summary>
    public void ClearRegistration()
    {
        lock (_lock)
        {
            // The cache is cleared before the delete. If File.Delete throws, the next read goes
            // back to whatever is on disk.
            _cachedInfo = null;

            if (File.Exists(_registrationFilePath))
            {
                File.Delete(_registrationFilePath);
            }
        }
    }

    /// <summary>
    /// Removes the registration only if it is *still* the token that was refused. A newer, valid token may
    /// have been stored between the moment a refresh response is read and this cleanup runs, and in that gap a
    /// naive delete removes a good registration. Deleting only when the stored token matches the refused one
    /// closes that window.
    /// </summary>
    /// <param name="refusedToken">The token that was sent and refused.</param>
    /// <returns>True if the registration was cleared; false if a newer token had already replaced it.</returns>
    public bool ClearRegistrationIfToken(string refusedToken)
    {
        // An empty refused token cannot be compared, so the registration is cleared without a
        // check and true is returned.
        if (string.IsNullOrEmpty(refusedToken))
        {
            ClearRegistration();
            return true;
        }

        lock (_lock)
        {
            // This runs under the same lock as the delete, so no save can slip in between the
            // comparison and the removal. An unreadable file returns false and stays on disk.
            var current = GetRegistrationInfo();
            if (current is null)
            {
                return false;
            }

            if (!StoredTokenIs(current.ApiToken, refusedToken))
            {
                _logger.LogInformation(
                    "A superseded device token was refused, but a newer token is already stored; keeping the registration");
                return false;
            }

            ClearRegistration();
            return true;
        }
    }

    /// <summary>
    /// Whether the stored token is the token that was refused. Fixed-time so an equality check against a
    /// refused token is not a timing oracle.
    /// </summary>
    internal static bool StoredTokenIs(string? stored, string refused) =>
        !string.IsNullOrEmpty(stored)
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(stored), Encoding.UTF8.GetBytes(refused));

    private void SaveRegistrationInfo(DeviceRegistrationInfo info)
    {
        lock (_lock)
        {
            // The file is written before the cache is updated. If the write or the encryption
            // throws, the cache keeps the old record and the reset stash is not deleted.
            SaveRegistrationInfoInternal(info);
            _cachedInfo = info;

            // Once a token is held the registration record carries the identifier; the reset stash only served
            // to carry that identifier into the new registration. Removing it stops the device from later
            // re-adopting an old identifier by accident.
            DeviceInstallId.DeleteResetHardwareId(DataDirectory, _logger);
        }
    }

    private void SaveRegistrationInfoInternal(DeviceRegistrationInfo info)
    {
        var jsonContent = JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true });
        // The output must be something _encryptionService.Decrypt accepts, because
        // GetRegistrationInfo reads the file back only through that call.
        var encryptedContent = _encryptionService.Encrypt(jsonContent);
        // WriteAllText replaces the whole file. The previous record is not kept.
        File.WriteAllText(_registrationFilePath, encryptedContent);
    }

    /// <summary>
    /// How close to expiry a token must be before its owner rotates it.
    /// </summary>
    public static readonly TimeSpan RefreshWindow = TimeSpan.FromDays(30);

    /// <summary>
    /// Whether a token with this expiry should be rotated. An unset expiry counts as expired, which is what a
    /// device that has never stored one should do.
    /// </summary>
    public static bool ShouldRefreshToken(DateTime tokenExpiresUtc, DateTime nowUtc) =>
        tokenExpiresUtc == default || (tokenExpiresUtc - nowUtc) < RefreshWindow;

    /// <summary>
    /// Refreshes the API token. Serialized across instances, so two refreshes never run at the same time and
    /// supersede each other's token.
    /// </summary>
    public async Task<bool> RefreshTokenAsync()
    {
        // The gate is static and not re-entrant. Code running inside RefreshTokenCoreAsync must
        // never call RefreshTokenAsync, or it waits on itself forever.
        await _refreshGate.WaitAsync();
        try
        {
            return await RefreshTokenCoreAsync();
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private async Task<bool> RefreshTokenCoreAsync()
    {
        var syncBaseUrl = SyncEndpoint.BaseUrl;
        if (string.IsNullOrEmpty(syncBaseUrl))
        {
            return false;
        }

        var currentInfo = GetRegistrationInfo();
        if (currentInfo is null || string.IsNullOrEmpty(currentInfo.ApiToken))
        {
            return false;
        }

        try
        {
            var httpClient = _httpClientFactory.CreateClient("SyncApi");
            // IHttpClientFactory.CreateClient returns a new HttpClient each time, so this bearer
            // header does not reach other users of the "SyncApi" client.
            httpClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", currentInfo.ApiToken);

            var response = await httpClient.PostAsync($"{syncBaseUrl}/api/sync/refresh-token", null);

            if (!response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                if (DeviceRevocationFlag.IsRevocationResponse(response.StatusCode, responseContent))
                {
                    // A revoked device keeps its registration file. Only the flag is written here.
                    DeviceRevocationFlag.Write(_registrationFilePath, currentInfo.DeviceName, _logger);
                }
                else if (DeviceRevocationFlag.IsSupersededResponse(response.StatusCode, responseContent))
                {
                    // The server has replaced this token with a newer one. Leaving the dead token in place would
                    // make every sync fail without ever re-registering, so the registration is cleared and the
                    // next sign-in registers fresh. It is cleared only if the refused token is still the stored
                    // token, because a newer one may have been stored in the meantime.
                    if (ClearRegistrationIfToken(currentInfo.ApiToken))
                    {
                        _logger.LogError(
                            "Device token superseded on refresh; cleared the registration so the next sign-in re-registers");
                    }
                }
                else
                {
                    _logger.LogWarning(
                        "Token refresh failed with status {StatusCode}",
                        response.StatusCode);
                }
                return false;
            }

            var result = JsonSerializer.Deserialize<RegistrationApiResponse>(
                await response.Content.ReadAsStringAsync(),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // A reply without a token is treated as failure, so a refresh never stores an empty
            // token, which IsDeviceRegistered would read as unregistered.
            if (result is null || !result.Success || string.IsNullOrEmpty(result.ApiToken))
            {
                _logger.LogWarning("Token refresh returned unsuccessful result");
                return false;
            }

            var updatedInfo = new DeviceRegistrationInfo
            {
                DeviceId = result.DeviceId ?? currentInfo.DeviceId,
                DeviceName = currentInfo.DeviceName,
                ApiToken = result.ApiToken,
                TokenExpires = result.TokenExpires ?? currentInfo.TokenExpires,
                RegisteredAt = currentInfo.RegisteredAt,
                HardwareId = currentInfo.HardwareId
            };

            // Saving also removes the reset stash, which a refreshed device no longer needs.
            SaveRegistrationInfo(updatedInfo);

            _logger.LogInformation(
                "Device token refreshed successfully, new expiry: {Expiry}",
                updatedInfo.TokenExpires);

            return true;
        }
        catch (HttpRequestException httpEx)
        {
            // On failure the stored registration is left untouched and the old token stays in use.
            _logger.LogWarning(httpEx, "Network error during token refresh — will retry on next login");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during token refresh");
            return false;
        }
    }
}
