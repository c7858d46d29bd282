namespace Flex.Services;

// At-rest encryption for third-party API credentials (AI provider keys).
// Never store a plaintext credential.
public interface ICredentialEncryptionService
{
    // Encrypts a credential for storage. Empty/null input yields an empty string so the
    // encrypted column is only populated when a key is actually configured.
    string Encrypt(string plainText);

    // Decrypts a stored credential. Returns an empty string when the input is empty/null.
    string Decrypt(string cipherText);

    // True when the ciphertext is at least loosely shaped like our protected payload
    // (i.e. non-empty and not a raw plaintext key).
    bool IsValid(string cipherText);
}
