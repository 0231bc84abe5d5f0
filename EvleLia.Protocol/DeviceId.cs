/*
 * Draws nine-digit device IDs and connection tokens from the cryptographic random generator, and
 * checks and groups IDs for display.
 */
using System.Security.Cryptography;

namespace EvleLia.Protocol;

/// <summary>AnyDesk/TeamViewer tarzı 9 haneli numeric ID (ADR-0003). İlk hane 0 olmaz.</summary>
public static class DeviceId
{
    public static string Generate()
    {
        // The upper bound is exclusive, so IDs span 100000000 to 999999999: nine digits, never a
        // leading zero.
        return RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
    }

    public static bool IsValid(string? id) =>
        id is { Length: 9 } && id[0] != '0' && id.All(char.IsDigit);

    /// <summary>
    /// Example: "123456789" shows as "123 456 789"; other lengths pass through unchanged.
    /// </summary>
    public static string Format(string id) =>
        id.Length == 9 ? $"{id[..3]} {id[3..6]} {id[6..]}" : id;
}

/// <summary>Tek-kullanımlık bağlantı anahtarı ve oturum kimliği üretimi (ADR-0003).</summary>
public static class Tokens
{
    public static string NewToken(int bytes = 32) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes));

    public static string NewSessionId() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    public static string NewNonce() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
}
