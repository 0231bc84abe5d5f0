// Stand-in for System.Security.Cryptography.HKDF, which net48 lacks: compiled into the protocol
// library's net48 build only, handed on to BouncyCastle's HKDF.
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

public static class HKDF
{
    public static byte[] DeriveKey(HashAlgorithmName hashAlgorithmName, byte[] ikm, int outputLength, byte[]? salt = null, byte[]? info = null)
    {
        if (hashAlgorithmName != HashAlgorithmName.SHA256)
            throw new CryptographicException("Yalnız SHA256 destekleniyor: " + hashAlgorithmName.Name);
        var hkdf = new HkdfBytesGenerator(new Sha256Digest());
        hkdf.Init(new HkdfParameters(ikm, salt, info));
        var okm = new byte[outputLength];
        hkdf.GenerateBytes(okm, 0, outputLength);
        return okm;
    }
}
