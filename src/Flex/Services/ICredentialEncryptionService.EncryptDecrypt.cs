namespace Flex.Services
{
    /// <summary>
    /// Service for encrypting and decrypting sensitive credentials for third-party integrations
    /// Uses AES encryption with a key from configuration
    /// </summary>
    public interface ICredentialEncryptionService
    {
        /// <summary>
        /// Encrypts a plain text credential for secure storage
        /// </summary>
        /// <param name="plainText">The credential to encrypt</param>
        /// <returns>Encrypted string that can be safely stored in database</returns>
        string Encrypt(string plainText);

        /// <summary>
        /// Decrypts an encrypted credential retrieved from database
        /// </summary>
        /// <param name="cipherText">The encrypted credential</param>
        /// <returns>Original plain text credential</returns>
        string Decrypt(string cipherText);

        /// <summary>
        /// Checks if a string appears to be valid encrypted data
        /// </summary>
        bool IsValid(string cipherText);
    }
}
