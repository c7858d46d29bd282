using Microsoft.AspNetCore.DataProtection;

namespace Flex.Services;

// Credential storage: device secrets are encrypted at rest with ASP.NET Core Data Protection
// and can be decrypted again when needed.
public class CredentialEncryptionService : ICredentialEncryptionService
{
    /// <summary>
    /// The protector is bound to the fixed purpose string set in the constructor, so only values
    /// produced by this class decrypt here.
    /// </summary>
    private readonly IDataProtector _protector;
    private readonly ILogger<CredentialEncryptionService> _logger;

    public CredentialEncryptionService(
        IDataProtectionProvider dataProtectionProvider,
        ILogger<CredentialEncryptionService> logger)
    {
        // The purpose string is namespaced and versioned: changing it orphans every stored
        // credential (they were encrypted under the old purpose and cannot be decrypted).
        _protector = dataProtectionProvider.CreateProtector("Flex.Credentials.v1");
        _logger = logger;
    }

    public string Encrypt(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            throw new ArgumentException("Cannot encrypt null or empty string", nameof(plainText));
        }

        try
        {
            return _protector.Protect(plainText);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to encrypt credential");
            // Wrapping keeps callers to one exception type; the original failure stays as the
            // inner exception and in the log.
            throw new InvalidOperationException("Failed to encrypt credential", ex);
        }
    }

    public string Decrypt(string cipherText)
    {
        if (string.IsNullOrEmpty(cipherText))
        {
            throw new ArgumentException("Cannot decrypt null or empty string", nameof(cipherText));
        }

        try
        {
            return _protector.Unprotect(cipherText);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to decrypt credential");
            // Unprotect throws when the payload was altered or its key is no longer in the key
            // ring, so this message names both likely causes.
            throw new InvalidOperationException("Failed to decrypt credential. The credential may be corrupted or was encrypted with a different key.", ex);
        }
    }

    /// <summary>
    /// Returns false instead of throwing for empty, tampered or undecryptable input; the decrypted
    /// value is discarded.
    /// </summary>
    public bool IsValid(string cipherText)
    {
        if (string.IsNullOrEmpty(cipherText))
        {
            return false;
        }

        try
        {
            _protector.Unprotect(cipherText);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
