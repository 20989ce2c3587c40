using System.Security.Cryptography;

namespace TorraLix.Licensing;

/// <summary>
/// Ephemeral ECDH P-256 exchange for the one-time offsets key (CLIENT_CONTRACT §7, Salt Guard).
/// The private half never leaves this process; the only input to derivation besides this secret is the
/// fixed TorraLix constant (versioned via the HKDF info label).
///
/// SALT GUARD: the info label below MUST stay byte-identical to the server's —
/// the two implementations are independent (client-server-boundary) and this label is the shared contract.
/// </summary>
public sealed class OffsetKeyExchange : IDisposable
{
    /// <summary>
    /// Any byte difference from the server's label yields a different wrap key, and Unwrap then
    /// fails GCM authentication.
    /// </summary>
    private static readonly byte[] TorraLixInfo = "torralix-offset-key-v1"u8.ToArray();

    private readonly ECDiffieHellman _ecdh;
    private readonly byte[] _clientPublicKeyDer;

    public OffsetKeyExchange()
    {
        _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // These exact DER bytes are both sent on the wire and hashed into the salt, so the two
        // sides hash identical input.
        _clientPublicKeyDer = _ecdh.PublicKey.ExportSubjectPublicKeyInfo();
    }

    /// <summary>X.509 SubjectPublicKeyInfo DER, base64 (CLIENT_CONTRACT §7 encoding).</summary>
    public string PublicKeyBase64 => Convert.ToBase64String(_clientPublicKeyDer);

    /// <summary>
    /// Unwraps the server-supplied key: ECDH(client private + server public) → HKDF-SHA256
    /// (salt = SHA256(clientPublicKeyDer || serverPublicKeyDer), info = TorraLixInfo, 32 bytes)
    /// → AES-256-GCM decrypt with the 12-byte nonce and 16-byte tag (all base64 on the wire).
    /// Throws CryptographicException on a corrupted/altered payload (GCM authentication failure).
    /// </summary>
    public byte[] Unwrap(string serverPublicKeyBase64, string nonceBase64, string ciphertextBase64, string tagBase64)
    {
        var serverPublicKeyDer = Convert.FromBase64String(serverPublicKeyBase64);

        using var server = ECDiffieHellman.Create();
        // A malformed server key throws CryptographicException here. Bad base64 above throws
        // FormatException.
        server.ImportSubjectPublicKeyInfo(serverPublicKeyDer, out _);

        var shared = _ecdh.DeriveRawSecretAgreement(server.PublicKey);

        // The order is client key then server key; swapping it changes the salt and breaks the
        // unwrap.
        var salt = SHA256.HashData(Concat(_clientPublicKeyDer, serverPublicKeyDer));
        byte[] wrapKey;
        try
        {
            wrapKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, salt, TorraLixInfo);
        }
        finally
        {
            // The raw shared secret is zeroed as soon as the wrap key is derived, even if
            // derivation throws.
            CryptographicOperations.ZeroMemory(shared);
        }

        var nonce = Convert.FromBase64String(nonceBase64);
        var ciphertext = Convert.FromBase64String(ciphertextBase64);
        var tag = Convert.FromBase64String(tagBase64);

        // GCM output is exactly as long as the ciphertext.
        var plaintext = new byte[ciphertext.Length];
        try
        {
            // MaxSize is 16 bytes; a tag of any other length makes Decrypt throw.
            using var aes = new AesGcm(wrapKey, AesGcm.TagByteSizes.MaxSize);
            aes.Decrypt(nonce, ciphertext, tag, plaintext);
            return plaintext;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrapKey);
        }
    }

    private static byte[] Concat(byte[] a, byte[] b)
    {
        var result = new byte[a.Length + b.Length];
        a.CopyTo(result, 0);
        b.CopyTo(result, a.Length);
        return result;
    }

    public void Dispose()
    {
        _ecdh.Dispose();
    }
}
