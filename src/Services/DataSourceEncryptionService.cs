/*
 * Encrypts and decrypts short strings with one 32-byte key read from configuration, and signs
 * values with HMAC-SHA256 under the same key. Encrypt always writes the versioned AES-GCM layout
 * as Base64. Decrypt reads that layout and also accepts an older unprefixed AES-CBC layout: it
 * tries GCM first when the first byte is 0x01, and falls back to CBC when GCM authentication fails
 * on a length that fits CBC. SignLocalValue and VerifyLocalValue must be given the same purpose
 * string for a signature to match.
 */
using System.Security.Cryptography;
using System.Text;

namespace VisualNavigator.Services;

/// <summary>
/// Symmetric AES-256 encryption for data-source passwords.
/// Key is loaded from configuration (DataSourceEncryption:Key) — base64-encoded 256-bit key.
/// </summary>
public class DataSourceEncryptionService
{
    /// <summary>
    /// Exactly 32 bytes, as checked in the constructor. The GCM, CBC and HMAC paths all share it,
    /// so values encrypted or signed under an earlier key no longer decrypt or verify after it
    /// changes.
    /// </summary>
    private readonly byte[] _key;

    public DataSourceEncryptionService(IConfiguration configuration)
    {
        // A missing key fails construction rather than the first Encrypt call, so no instance
        // exists without a key of the right size.
        var keyBase64 = configuration["DataSourceEncryption:Key"]
            ?? throw new InvalidOperationException(
                "DataSourceEncryption:Key is not configured. Add it to appsettings.json or as an environment variable.");

        byte[] decoded;
        try
        {
            decoded = Convert.FromBase64String(keyBase64);
        }
        catch (FormatException)
        {
            throw new InvalidOperationException(
                "DataSourceEncryption:Key is not valid Base64. It must be a Base64-encoded 256-bit (32-byte) key. Generate one with: openssl rand -base64 32");
        }

        // Base64 of any length decodes, so the length is checked separately. 44 Base64 characters
        // ending in one '=' decode to 32 bytes. A 16- or 24-byte key is rejected even though AES
        // itself would accept it.
        if (decoded.Length != 32)
            throw new InvalidOperationException(
                "DataSourceEncryption:Key must be a Base64-encoded 256-bit (32-byte) key. Generate one with: openssl rand -base64 32");

        _key = decoded;
    }

    public string Encrypt(string plaintext)
    {
        // Null is encrypted as the empty string, giving a 29-byte payload (1 + 12 + 16 + 0) that
        // Decrypt turns back into an empty string.
        var plainBytes = Encoding.UTF8.GetBytes(plaintext ?? string.Empty);

        // 12-byte nonce, 16-byte tag — standard AES-GCM sizes
        var nonce      = new byte[12];
        // Each call draws a fresh random nonce, so the same password encrypts to different output
        // each time; GCM requires that a nonce never repeat under one key.
        RandomNumberGenerator.Fill(nonce);

        var ciphertext = new byte[plainBytes.Length];
        var tag        = new byte[16];

        // The 16-byte tag size given here must equal both the tag buffer length and the tagSize
        // that Decrypt uses.
        using var gcm = new AesGcm(_key, 16);
        gcm.Encrypt(nonce, plainBytes, ciphertext, tag);

        // Versioned layout: [version(1)] + nonce(12) + tag(16) + ciphertext(N)
        var combined = new byte[1 + nonce.Length + tag.Length + ciphertext.Length];
        // Decrypt tests for this version byte to choose the GCM branch. For a 10-byte UTF-8
        // password the array is 39 bytes before Base64.
        combined[0] = 0x01;
        Buffer.BlockCopy(nonce,      0, combined, 1,                       nonce.Length);
        Buffer.BlockCopy(tag,        0, combined, 1 + nonce.Length,        tag.Length);
        Buffer.BlockCopy(ciphertext, 0, combined, 1 + nonce.Length + tag.Length, ciphertext.Length);

        return Convert.ToBase64String(combined);
    }

    public string Decrypt(string encryptedBase64)
    {
        // Null or empty input returns an empty string without using the key, matching how Encrypt
        // treats null.
        if (string.IsNullOrEmpty(encryptedBase64))
            return string.Empty;

        byte[] combined;
        try
        {
            combined = Convert.FromBase64String(encryptedBase64);
        }
        catch (FormatException ex)
        {
            throw new InvalidOperationException("Encrypted value is not valid Base64.", ex);
        }

        // Detect format version
        if (combined.Length >= 1 && combined[0] == 0x01)
        {
            // Versioned AES-GCM layout: [version(1)] + nonce(12) + tag(16) + ciphertext(N)
            const int nonceSize = 12;
            const int tagSize   = 16;
            const int versionSize = 1;

            // A payload of exactly 29 bytes is accepted and decrypts to an empty string; anything
            // shorter cannot hold the header.
            if (combined.Length < versionSize + nonceSize + tagSize)
                throw new InvalidOperationException("Encrypted value is too short to be a valid v1 GCM payload.");

            var nonce      = new byte[nonceSize];
            var tag        = new byte[tagSize];
            // In GCM the ciphertext is as long as the plaintext, so the bytes after the 29-byte
            // header size both buffers.
            var cipherLen  = combined.Length - versionSize - nonceSize - tagSize;
            var ciphertext = new byte[cipherLen];

            Buffer.BlockCopy(combined, versionSize,              nonce,      0, nonceSize);
            Buffer.BlockCopy(combined, versionSize + nonceSize,  tag,        0, tagSize);
            Buffer.BlockCopy(combined, versionSize + nonceSize + tagSize, ciphertext, 0, cipherLen);

            // On a CryptographicException, the length decides what happens next. A 45-byte GCM
            // payload (45 % 16 = 13) throws. A 32-byte value whose IV starts with 0x01 is a
            // multiple of 16, so it continues to the CBC path below.
            try
            {
                var plainBytes = new byte[cipherLen];
                using var gcm = new AesGcm(_key, tagSize);
                gcm.Decrypt(nonce, ciphertext, tag, plainBytes);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch (CryptographicException ex)
            {
                // A legacy CBC value whose random IV begins with 0x01 also reaches this branch;
                // when the length fits the CBC layout, fall through and try it as legacy.
                if (combined.Length % 16 != 0)
                    throw new InvalidOperationException(
                        "AES-GCM authentication failed — ciphertext may be tampered or the wrong key is in use.", ex);
            }
        }

        // Legacy AES-CBC format: IV(16) + ciphertext — no version prefix, HMAC not available
        try
        {
            // A legacy payload needs the 16-byte IV plus at least one byte. This
            // InvalidOperationException is not caught by the CryptographicException handler below,
            // so it reaches the caller unchanged.
            if (combined.Length < 16 + 1)
                throw new InvalidOperationException("Legacy encrypted value is too short to contain an IV and ciphertext.");

            var iv        = new byte[16];
            var encrypted = new byte[combined.Length - 16];
            Buffer.BlockCopy(combined, 0, iv,        0, 16);
            Buffer.BlockCopy(combined, 16, encrypted, 0, encrypted.Length);

            // Padding that fails to validate surfaces as a CryptographicException, which is
            // wrapped below.
            using var aes = Aes.Create();
            aes.Key     = _key;
            aes.IV      = iv;
            aes.Mode    = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using var decryptor = aes.CreateDecryptor();
            var plainBytes = decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidOperationException(
                "Failed to decrypt legacy AES-CBC payload — possible tampering or wrong key.", ex);
        }
    }

    /// <summary>
    /// Purpose and value are joined with a newline before hashing, so a signature made for one
    /// purpose does not verify for another with the same value. The result is 32 bytes, returned as
    /// Base64.
    /// </summary>
    public string SignLocalValue(string purpose, string value)
    {
        using var hmac = new HMACSHA256(_key);
        var bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes($"{purpose}\n{value}"));
        return Convert.ToBase64String(bytes);
    }

    public bool VerifyLocalValue(string purpose, string value, string signatureBase64)
    {
        byte[] expected;
        try
        {
            expected = Convert.FromBase64String(signatureBase64);
        }
        catch (FormatException)
        {
            // Malformed Base64 counts as a failed check rather than an error.
            return false;
        }

        using var hmac = new HMACSHA256(_key);
        var actual = hmac.ComputeHash(Encoding.UTF8.GetBytes($"{purpose}\n{value}"));

        // The comparison runs in constant time and returns false when the decoded signature is not
        // 32 bytes long.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
