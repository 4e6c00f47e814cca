// Stand-in for .NET's System.Security.Cryptography.ECDiffieHellman on Mono, whose own Create throws
// NotImplementedException and which lacks the SubjectPublicKeyInfo members: ECDH on P-256 is handed
// on to BouncyCastle. Keys and derived secrets match .NET's (SPKI DER, SHA-256 of the shared X).
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace System.Security.Cryptography;

public sealed class ECDiffieHellman : IDisposable
{
    private AsymmetricKeyParameter? _private;
    private ECPublicKeyParameters? _public;

    /// <summary>
    /// Gives an object with no key, so exporting or deriving from it throws, unlike .NET, whose
    /// Create() gives a usable object with a key of its own.
    /// </summary>
    public static ECDiffieHellman Create() => new();

    public static ECDiffieHellman Create(ECCurve curve)
    {
        if (curve.Oid?.Value != ECCurve.NamedCurves.nistP256.Oid.Value) throw new PlatformNotSupportedException("Only the P-256 curve is supported.");
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        return new ECDiffieHellman { _private = pair.Private, _public = (ECPublicKeyParameters)pair.Public };
    }

    public ECDiffieHellman PublicKey => new() { _public = _public };

    public byte[] ExportSubjectPublicKeyInfo() =>
        SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(_public ?? throw new CryptographicException("No key.")).GetEncoded();

    public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
    {
        _public = PublicKeyFactory.CreateKey(source.ToArray()) as ECPublicKeyParameters ?? throw new CryptographicException("Not an EC public key.");
        _private = null;
        // Always the whole span's length, whereas .NET reports only the bytes the encoded key
        // took.
        bytesRead = source.Length;
    }

    public byte[] DeriveKeyFromHash(ECDiffieHellman otherPartyPublicKey, HashAlgorithmName hashAlgorithm)
    {
        if (hashAlgorithm != HashAlgorithmName.SHA256) throw new PlatformNotSupportedException("Only SHA-256 is supported.");
        var peer = otherPartyPublicKey._public ?? throw new CryptographicException("No peer key.");
        if (_private is not ECPrivateKeyParameters own || !own.Parameters.Curve.Equals(peer.Parameters.Curve))
            throw new CryptographicException("The keys are not on the same curve.");
        var agreement = new ECDHBasicAgreement();
        agreement.Init(own);
        var secret = agreement.CalculateAgreement(peer).ToByteArrayUnsigned();
        var padded = new byte[agreement.GetFieldSize()];
        Buffer.BlockCopy(secret, 0, padded, padded.Length - secret.Length, secret.Length);
        using var sha = SHA256.Create();
        return sha.ComputeHash(padded);
    }

    public void Dispose() => _private = null;
}
