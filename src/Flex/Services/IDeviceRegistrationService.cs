using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Local registration state lives in the file at RegistrationFilePath. IsDeviceRegistered and
    /// GetRegistrationInfo read only that local state, while the Register and Refresh methods reach
    /// the remote side. ClearRegistration removes the file, so afterwards the device reads as
    /// unregistered until it registers again.
    /// </summary>
    public interface IDeviceRegistrationService
    {
        /// <summary>
        /// Checks if this device is locally registered without making any remote calls.
        /// </summary>
        bool IsDeviceRegistered();

        /// <summary>
        /// Gets the local device registration info without making remote calls.
        /// </summary>
        DeviceRegistrationInfo? GetRegistrationInfo();

        /// <summary>
        /// Registers this device using a device registration key.
        /// </summary>
        Task<DeviceRegistrationResult> RegisterDeviceAsync(string registrationKey);

        /// <summary>
        /// Registers this device using email/password flow.
        /// Finds the user's device authorization, auto-approves it, and registers.
        /// </summary>
        Task<DeviceRegistrationResult> RegisterDeviceAutoAsync(string userEmail, string password);

        /// <summary>
        /// Gets the hardware identity for this device.
        /// </summary>
        HardwareIdentity GetHardwareIdentity();

        /// <summary>
        /// Remembers the identifier this device registered with, before a reset clears the registration.
        /// </summary>
        void RememberHardwareIdForReset();

        /// <summary>
        /// Validates the stored JWT token and optionally refreshes it.
        /// </summary>
        Task<bool> RefreshTokenAsync();

        /// <summary>
        /// Deletes the local registration file.
        /// </summary>
        void ClearRegistration();

        /// <summary>
        /// Deletes the local registration only while it still holds the refused token.
        /// </summary>
        bool ClearRegistrationIfToken(string refusedToken);

        /// <summary>
        /// Path to the registration file.
        /// </summary>
        string RegistrationFilePath { get; }
    }
}
