using System.Security.Cryptography;

namespace TorraLix.Licensing;

/// <summary>Rebuilds the transcript from response fields + local context and verifies the server's P-256
/// ECDSA signature (over SHA-256, DER-encoded) against the pinned key. Any mismatch / parse error fails
/// closed.</summary>
public static class ActivationSignatureVerifier
{
    /// <summary>The server's ES256 public key (SPKI, base64). No PEM headers.</summary>
    public const string ServerSigningPublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE1D2zoWtj9oDLASI1ls6681vb+WhLCv7zlMkNBq8oTIYvTB7TbTulQwIcbdzW58tXmZsPa/ZpJ4vjpCjPYERZWQ==";

    // Verification is enforced whenever a signing key is configured; with a blank key the checks pass.
    public static bool IsEnforced => ServerSigningPublicKeySpkiBase64.Length > 0;

    /// <summary>
    /// Returns true without checking anything when IsEnforced is false.
    /// </summary>
    public static bool Verify(string clientEphPublicKeyBase64, ActivateResponseDto response, string hwid)
        => !IsEnforced || VerifyWith(ServerSigningPublicKeySpkiBase64, clientEphPublicKeyBase64, response, hwid);

    public static bool VerifyHeartbeat(HeartbeatResponseDto response, string hwid)
        => !IsEnforced || VerifyHeartbeatWith(ServerSigningPublicKeySpkiBase64, response, hwid);

    /// <summary>Verifies an activation response against a caller-supplied server signing public key (SPKI,
    /// base64). The <see cref="Verify"/> overload delegates here with the built-in key. Any parse/verify
    /// error fails closed (returns false).</summary>
    public static bool VerifyWith(string serverSigningSpkiBase64, string clientEphPublicKeyBase64,
        ActivateResponseDto response, string hwid)
    {
        try
        {
            // A null response and a missing wrapped key both fail here, before any transcript is
            // built.
            var w = response?.WrappedOffsetKey;
            if (w is null || string.IsNullOrEmpty(response.Signature)) return false;

            var sig = Convert.FromBase64String(response.Signature);
            // The client ephemeral key comes from local context, not the response, so a signature
            // made for another session's key does not verify.
            var transcript = ActivationTranscript.Build(
                clientEphPublicKeyBase64, w.ServerPublicKey, w.Nonce, w.Ciphertext, w.Tag,
                response.SessionToken, hwid, response.ExpiresInSeconds);

            using var ecdsa = ECDsa.Create();
            // Malformed base64 or an SPKI that is not an EC key throws, and the catch below turns
            // that into false.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(serverSigningSpkiBase64), out _);
            // Signatures are expected in DER form; a raw r||s IEEE P1363 signature of the same key
            // fails here.
            return ecdsa.VerifyData(transcript, sig, HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch
        {
            // Every exception, including a null SessionToken reaching the UTF-8 encoder, is
            // reported as an invalid signature.
            return false;
        }
    }

    /// <summary>Heartbeat verify against a caller-supplied server signing public key (see VerifyWith).</summary>
    public static bool VerifyHeartbeatWith(string serverSigningSpkiBase64, HeartbeatResponseDto response, string hwid)
    {
        try
        {
            if (response is null || string.IsNullOrEmpty(response.Signature)) return false;

            var sig = Convert.FromBase64String(response.Signature);
            // Only the token, HWID and expiry are covered, so other heartbeat fields are not bound
            // by the signature.
            var transcript = HeartbeatTranscript.Build(response.SessionToken, hwid, response.ExpiresInSeconds);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(serverSigningSpkiBase64), out _);
            return ecdsa.VerifyData(transcript, sig, HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch
        {
            return false;
        }
    }
}
