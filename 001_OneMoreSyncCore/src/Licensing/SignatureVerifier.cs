/*
 * Verifies a base64 signature over a message against a base64 SubjectPublicKeyInfo ECDSA public
 * key. The key must use exactly the decoded bytes and be 256 bits. SHA-256 is the hash, and both
 * common signature encodings are accepted.
 */
using System.Security.Cryptography;

namespace OneMoreSync.Core.Licensing;

/// <summary>Verifies a signature that was made with the matching ECDSA private key.</summary>
public static class SignatureVerifier
{
    /// <summary>True when the signature is valid. Returns false, never throws, for anything that
    /// is not a valid key or a valid signature.</summary>
    public static bool Verify(string publicKeyBase64, ReadOnlySpan<byte> message, string signatureBase64)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            var keyBytes = Convert.FromBase64String(publicKeyBase64);
            ecdsa.ImportSubjectPublicKeyInfo(keyBytes, out var consumed);
            // Trailing bytes after the key, or any other key size, mean false.
            if (consumed != keyBytes.Length || ecdsa.KeySize != 256)
            {
                return false;
            }

            var signature = Convert.FromBase64String(signatureBase64);
            // Tries the DER sequence form first, then the fixed-width r-and-s form.
            return ecdsa.VerifyData(message, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)
                   || ecdsa.VerifyData(message, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }
}
