// Stand-in for .NET's System.Security.Cryptography.AesGcm, which net48 and Mono lack: the AES-GCM
// work is handed on to BouncyCastle. Only the members the app calls.
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

public sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSize;

    /// <summary>
    /// Key length and tag size go unchecked here, unlike .NET, whose constructor throws on an
    /// invalid size.
    /// </summary>
    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        _key = (byte[])key.Clone();
        _tagSize = tagSizeInBytes;
    }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
    {
        var output = Run(true, nonce, plaintext.ToArray(), associatedData);
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length, _tagSize).CopyTo(tag);
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        byte[] output;
        // On a tag mismatch the plaintext buffer is left as it was, whereas .NET clears it before
        // throwing.
        try { output = Run(false, nonce, input, associatedData); }
        catch (Org.BouncyCastle.Crypto.InvalidCipherTextException ex) { throw new AuthenticationTagMismatchException(ex.Message); }
        output.CopyTo(plaintext);
    }

    private byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input, ReadOnlySpan<byte> associatedData)
    {
        var cipher = new GcmBlockCipher(new AesEngine());
        cipher.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce.ToArray(), associatedData.ToArray()));
        var output = new byte[cipher.GetOutputSize(input.Length)];
        var written = cipher.ProcessBytes(input, 0, input.Length, output, 0);
        cipher.DoFinal(output, written);
        return output;
    }

    public void Dispose() => Array.Clear(_key, 0, _key.Length);
}

public class AuthenticationTagMismatchException(string message) : CryptographicException(message);
