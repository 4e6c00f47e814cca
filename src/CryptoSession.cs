using System.Security.Cryptography;

namespace ZenlaNex;

/// <summary>
/// ECDH P-256 session key agreement; the shared key is derived with SHA-256.
/// The private key never leaves the process.
/// </summary>
public sealed class CryptoSession : IDisposable
{
    /// <summary>
    /// A new P-256 key pair is created for each session. Dispose it to free the key.
    /// </summary>
    public ECDiffieHellman Ecdh { get; } = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    public string PublicKey =>
        Convert.ToBase64String(Ecdh.ExportSubjectPublicKeyInfo());

    public byte[] DeriveKey(string peerPublicKey)
    {
        // The curve is taken from the imported key, so a peer key on another curve fails when the
        // key is derived.
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(peerPublicKey), out _);
        // Yields a 32-byte key, the SHA-256 of the shared secret.
        return Ecdh.DeriveKeyFromHash(peer.PublicKey, HashAlgorithmName.SHA256);
    }
    public void Dispose() => Ecdh.Dispose();
}
