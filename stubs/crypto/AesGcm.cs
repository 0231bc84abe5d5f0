// Stand-in for System.Security.Cryptography.AesGcm, which net48 lacks: compiled into the
// protocol library's net48 build only, handed on to BouncyCastle's GCM.
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

public sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSize;

    /// <summary>
    /// Key, tag and nonce sizes go unchecked here. The library's AesGcm throws for keys that are
    /// not 16, 24 or 32 bytes, unsupported tag sizes, or nonces that are not 12 bytes.
    /// </summary>
    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        _key = (byte[])key.Clone();
        _tagSize = tagSizeInBytes;
    }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag)
    {
        var output = Run(true, nonce, plaintext.ToArray());
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length, _tagSize).CopyTo(tag);
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext)
    {
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        byte[] output;
        try { output = Run(false, nonce, input); }
        catch (Org.BouncyCastle.Crypto.InvalidCipherTextException ex)
        {
            throw new CryptographicException("The computed authentication tag did not match the input authentication tag.", ex);
        }
        output.CopyTo(plaintext);
    }

    private byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce.ToArray()));
        var output = new byte[gcm.GetOutputSize(input.Length)];
        var n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
        gcm.DoFinal(output, n);
        return output;
    }

    public void Dispose() => Array.Clear(_key, 0, _key.Length);
}
