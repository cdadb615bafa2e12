using System.Security.Cryptography;
using mimeNo.Core.Helpers;

namespace mimeNo.Core.Services;

/// <summary>
/// Checks the release signature of a downloaded update bundle: the version response's
/// Signature (base64) over the bundle's SHA-256, verified with the release public key baked into
/// the build (<see cref="ReleaseTrust.PublicKey"/>, PEM or base64 SubjectPublicKeyInfo).
/// SigAlg names the algorithm: ECDSA P-256 (the default when absent), RSA PKCS#1 v1.5 or RSA-PSS,
/// all with SHA-256.
/// </summary>
public static class UpdateSignatureVerifier
{
    /// <summary>
    /// True when the bundle may be applied. A legacy unsigned build (no public key, see
    /// <see cref="ReleaseTrust.LegacyUnsignedUpdates"/>) accepts on the checksum alone; any other
    /// build needs a valid signature from the release key.
    /// </summary>
    public static bool AcceptsBundle(byte[] sha256Digest, string? signature, string? sigAlg,
                                     string? publicKey, bool legacyUnsigned)
    {
        if (legacyUnsigned && string.IsNullOrWhiteSpace(publicKey)) return true;
        if (string.IsNullOrWhiteSpace(publicKey) || string.IsNullOrWhiteSpace(signature)
            || sha256Digest is not { Length: 32 })
            return false;

        byte[] sig;
        try { sig = Convert.FromBase64String(signature.Trim()); }
        catch (FormatException)
        {
            AgentLogger.Warn("Update signature is not base64.");
            return false;
        }

        try
        {
            switch ((sigAlg ?? "").Trim().ToLowerInvariant())
            {
                case "":
                case "es256":
                case "ecdsa-sha256":
                case "ecdsa-p256-sha256":
                {
                    using var ecdsa = ECDsa.Create();
                    ImportKey(ecdsa, publicKey);
                    // A 64-byte signature is r||s (IEEE P1363); anything else is read as DER.
                    var format = sig.Length == 64
                        ? DSASignatureFormat.IeeeP1363FixedFieldConcatenation
                        : DSASignatureFormat.Rfc3279DerSequence;
                    return ecdsa.VerifyHash(sha256Digest, sig, format);
                }
                case "rs256":
                case "rsa-sha256":
                case "rsa-pkcs1-sha256":
                {
                    using var rsa = RSA.Create();
                    ImportKey(rsa, publicKey);
                    return rsa.VerifyHash(sha256Digest, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
                case "ps256":
                case "rsa-pss-sha256":
                {
                    using var rsa = RSA.Create();
                    ImportKey(rsa, publicKey);
                    return rsa.VerifyHash(sha256Digest, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
                }
                default:
                    AgentLogger.Warn($"Update signature algorithm '{sigAlg}' is not supported.");
                    return false;
            }
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            AgentLogger.Warn("Update signature check failed: " + ex.Message);
            return false;
        }
    }

    private static void ImportKey(AsymmetricAlgorithm key, string publicKey)
    {
        var text = publicKey.Trim();
        if (text.Contains("-----BEGIN", StringComparison.Ordinal))
            key.ImportFromPem(text);
        else
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(text), out _);
    }
}
