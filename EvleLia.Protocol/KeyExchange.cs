using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace EvleLia.Protocol;

/// <summary>
/// Uçtan uca oturum anahtarı (ADR-0006). İki taraf X25519 anahtar çifti üretir, ortak gizli + sunucunun
/// sağladığı sessionId üzerinden HKDF-SHA256 ile 32 baytlık oturum anahtarı türetilir.
/// </summary>
public sealed class KeyExchange
{
    /// <summary>
    /// Only the X25519 private half is kept; each instance is one ephemeral key pair, so a new
    /// KeyExchange per session gives a fresh shared secret.
    /// </summary>
    private readonly X25519PrivateKeyParameters _priv;

    /// <summary>Eşe gönderilecek 32 baytlık ham açık anahtar.</summary>
    public byte[] PublicKey { get; }

    public KeyExchange()
    {
        var random = new SecureRandom();
        var gen = new X25519KeyPairGenerator();
        gen.Init(new X25519KeyGenerationParameters(random));
        var pair = gen.GenerateKeyPair();
        _priv = (X25519PrivateKeyParameters)pair.Private;
        // GetEncoded yields the raw 32-byte X25519 public key, which is the form DeriveSessionKey
        // expects from the peer.
        PublicKey = ((X25519PublicKeyParameters)pair.Public).GetEncoded();
    }

    /// <summary>Eşin açık anahtarı + oturum kimliğiyle 32 baytlık simetrik anahtar türetir.</summary>
    public byte[] DeriveSessionKey(byte[] peerPublicKey, string sessionId)
    {
        var agreement = new X25519Agreement();
        agreement.Init(_priv);
        var shared = new byte[agreement.AgreementSize];
        // The peer key is read from offset 0, so peerPublicKey must hold at least 32 bytes.
        agreement.CalculateAgreement(new X25519PublicKeyParameters(peerPublicKey, 0), shared, 0);

        // The sessionId goes in as salt and the fixed label as info, so the same key pair used
        // under a different session id gives a different 32-byte key. Both sides must pass the
        // identical sessionId string or their keys differ.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32,
            Encoding.UTF8.GetBytes(sessionId), Encoding.UTF8.GetBytes("evlelia-session-v1"));
    }
}

/// <summary>
/// Oturum içi şifreleme: AES-256-GCM. Nonce = 1 bayt yön öneki + 64 bitlik gönderim sayacı (4. bayttan itibaren).
/// Her mesaj 28 bayt ek yük taşır (12 nonce + 16 etiket). Aynı anahtarı iki yön paylaştığından yön öneki
/// iki tarafın nonce'larının çakışmasını önler.
/// </summary>
public sealed class SessionCipher : IDisposable
{
    /// <summary>
    /// One AesGcm instance serves both directions; each side keeps its own send counter, and the
    /// direction prefix keeps their nonces apart.
    /// </summary>
    private readonly AesGcm _aes;
    private long _sendCounter;
    private readonly byte _sendPrefix;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <param name="key32">HKDF'den türetilmiş 32 baytlık anahtar.</param>
    /// <param name="isInitiator">Oturumu başlatan taraf mı? Yön önekini ayırarak aynı anda (çift yönlü)
    /// şifreleme nonce çakışmasını önler.</param>
    public SessionCipher(byte[] key32, bool isInitiator)
    {
        _aes = new AesGcm(key32, TagSize);
        // The two peers must pass opposite isInitiator values. If both pass the same value, their
        // nonce spaces overlap under the shared key.
        _sendPrefix = isInitiator ? (byte)0x01 : (byte)0x02;
    }

    /// <returns>[12 nonce][şifre][16 etiket] dizisi.</returns>
    public byte[] Encrypt(ReadOnlySpan<byte> plaintext)
    {
        // Bytes 1..3 stay zero, so the layout is [prefix][0,0,0][8-byte counter].
        var nonce = new byte[NonceSize];
        nonce[0] = _sendPrefix;
        // Interlocked gives concurrent senders distinct counter values, so counter 1 first yields
        // nonce 01 00 00 00 01 00 00 00 00 00 00 00 (little-endian on common platforms). The
        // counter starts at 1, and a new SessionCipher restarts it, so a key must not outlive its
        // cipher instance.
        BitConverter.TryWriteBytes(nonce.AsSpan(4), Interlocked.Increment(ref _sendCounter));

        // For a 100-byte plaintext this is 12 + 100 + 16 = 128 bytes.
        var result = new byte[NonceSize + plaintext.Length + TagSize];
        nonce.CopyTo(result.AsSpan(0, NonceSize));
        var cipherOut = result.AsSpan(NonceSize, plaintext.Length);
        var tagOut = result.AsSpan(NonceSize + plaintext.Length, TagSize);
        _aes.Encrypt(nonce, plaintext, cipherOut, tagOut);
        return result;
    }

    public byte[] Decrypt(ReadOnlySpan<byte> message)
    {
        // 28 bytes is the minimum, which is an empty plaintext. Anything shorter cannot hold a
        // nonce and a tag.
        if (message.Length < NonceSize + TagSize)
            throw new CryptographicException("Şifreli mesaj çok kısa.");

        var nonce = message[..NonceSize];
        var tagStart = message.Length - TagSize;
        var cipherLen = tagStart - NonceSize;
        var cipher = message.Slice(NonceSize, cipherLen);
        var tag = message.Slice(tagStart, TagSize);
        var plain = new byte[cipherLen];
        // The nonce is taken from the message, not rebuilt, so the receiver depends on nothing but
        // the key. A wrong key or altered bytes throws here, before any plaintext is returned.
        _aes.Decrypt(nonce, cipher, tag, plain);
        return plain;
    }

    public void Dispose() => _aes.Dispose();
}

/// <summary>ADR-0009 dosya aktarımı — şerit 5 (File) üzerinden taşınan çerçeveler.</summary>
public static class FileTransfer
{
    public const byte OpStart = 1;
    public const byte OpChunk = 2;
    public const byte OpEnd = 3;
    public const byte OpCancel = 4;
    /// <summary>
    /// Chunk itself does not enforce this size; a caller splitting a file is expected to use it.
    /// </summary>
    public const int ChunkSize = 256 * 1024;

    /// <summary>[1 op][2 adlen][ad][8 boyut][4 xNorm][4 yNorm] — koordinatlar ADR-0010 bırakma noktası;
    /// (-1,-1) koordinat yok demektir.</summary>
    public static byte[] Start(string fileName, long size, int xNorm = -1, int yNorm = -1)
    {
        var name = Encoding.UTF8.GetBytes(fileName);
        // The length must fit the 2-byte length field, and it counts UTF-8 bytes, not characters.
        if (name.Length > ushort.MaxValue) throw new ArgumentException("Dosya adı çok uzun.");
        // For a 10-byte name the frame is 1 + 2 + 10 + 8 + 4 + 4 = 29 bytes.
        var f = new byte[1 + 2 + name.Length + 8 + 4 + 4];
        f[0] = OpStart;
        BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(1), (ushort)name.Length);
        name.CopyTo(f.AsSpan(3));
        BinaryPrimitives.WriteInt64BigEndian(f.AsSpan(3 + name.Length), size);
        BinaryPrimitives.WriteInt32BigEndian(f.AsSpan(11 + name.Length), xNorm);
        BinaryPrimitives.WriteInt32BigEndian(f.AsSpan(15 + name.Length), yNorm);
        return f;
    }

    public static byte[] Chunk(ReadOnlySpan<byte> data)
    {
        var f = new byte[1 + data.Length];
        f[0] = OpChunk;
        data.CopyTo(f.AsSpan(1));
        return f;
    }

    public static byte[] End() => [OpEnd];
    public static byte[] Cancel() => [OpCancel];

    /// <summary>
    /// An empty frame reads as op 0, which matches no defined op.
    /// </summary>
    public static byte Op(ReadOnlyMemory<byte> frame) => frame.Length > 0 ? frame.Span[0] : (byte)0;

    /// <summary>Koordinat alanları olmayan eski çerçevelerde (-1,-1) "koordinat yok" döner.</summary>
    public static (string Name, long Size, int XNorm, int YNorm) ParseStart(ReadOnlyMemory<byte> frame)
    {
        var span = frame.Span;
        var nameLen = BinaryPrimitives.ReadUInt16BigEndian(span[1..]);
        var name = Encoding.UTF8.GetString(span.Slice(3, nameLen));
        var size = BinaryPrimitives.ReadInt64BigEndian(span[(3 + nameLen)..]);
        var x = -1; var y = -1;
        // 19 + nameLen is the full length including the coordinates. Shorter frames that still
        // carry the size field keep (-1,-1).
        if (span.Length >= 19 + nameLen)
        {
            x = BinaryPrimitives.ReadInt32BigEndian(span[(11 + nameLen)..]);
            y = BinaryPrimitives.ReadInt32BigEndian(span[(15 + nameLen)..]);
        }
        return (name, size, x, y);
    }

    /// <summary>
    /// Slicing keeps the same underlying buffer, so the chunk stays valid only as long as the
    /// frame's memory does.
    /// </summary>
    public static ReadOnlyMemory<byte> ParseChunk(ReadOnlyMemory<byte> frame) => frame[1..];

    /// <summary>Yol geçişine karşı dosya adını temizle (ASLA tam yola güvenme).</summary>
    public static string SafeFileName(string name)
    {
        // This keeps only the last path segment, so "../../x.txt" becomes "x.txt".
        name = Path.GetFileName(name); // yol bileşenlerini at
        if (string.IsNullOrWhiteSpace(name)) name = "dosya";
        // Replacing after GetFileName also covers separators that belong to another OS, since the
        // invalid set is per platform.
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }
}
