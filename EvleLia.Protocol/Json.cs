using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvleLia.Protocol
{
    /// <summary>Bağlantı kurulurken sunucu tarafından üretilip her iki tarafa İMZALI gönderilen biletin özü.</summary>
    public sealed record ConnectionTicket
    {
        /// <summary>Portal oturum kullanıcı adı.</summary>
        [JsonPropertyName("operatorName")]
        public string OperatorName { get; init; } = "";

        /// <summary>Operatör numarası.</summary>
        [JsonPropertyName("operatorId")]
        public string OperatorId { get; init; } = "";

        [JsonPropertyName("targetId")]
        public string TargetId { get; init; } = "";

        [JsonPropertyName("sessionId")]
        public string SessionId { get; init; } = "";

        [JsonPropertyName("nonce")]
        public string Nonce { get; init; } = "";

        [JsonPropertyName("issuedUnix")]
        public long IssuedUnix { get; init; }

        [JsonPropertyName("expiresUnix")]
        public long ExpiresUnix { get; init; }

        /// <summary>İmza için deterministik yük (alan sırası sabit, UTF-8).</summary>
        public byte[] CanonicalBytes()
        {
            // The order and the "\n" separators must be identical on signer and verifier, or every
            // signature fails. Fields are not escaped, so a newline inside a field shifts the
            // boundaries.
            var canonical =
                $"{OperatorName}\n{OperatorId}\n{TargetId}\n{SessionId}\n{Nonce}\n{IssuedUnix}\n{ExpiresUnix}";
            return System.Text.Encoding.UTF8.GetBytes(canonical);
        }

        /// <summary>
        /// Expiry is strict: a ticket is still valid at exactly ExpiresUnix.
        /// </summary>
        public bool IsExpired(long nowUnix) => nowUnix > ExpiresUnix;
    }

    /// <summary>İmza anahtarı üretimi (BouncyCastle Ed25519 — ADR-0008).</summary>
    public static class TicketKeys
    {
        /// <summary>(Özel 32 bayt, Açık 32 bayt) — üret, özeli sunucu ayarlarına göm.</summary>
        public static (byte[] PrivateKey, byte[] PublicKey) Generate()
        {
            var gen = new Org.BouncyCastle.Crypto.Generators.Ed25519KeyPairGenerator();
            gen.Init(new Org.BouncyCastle.Crypto.Parameters.Ed25519KeyGenerationParameters(
                new Org.BouncyCastle.Security.SecureRandom()));
            var pair = gen.GenerateKeyPair();
            // Each part is encoded as 32 bytes, the form that TicketSigner and TicketVerifier read
            // from offset 0.
            var priv = ((Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters)pair.Private).GetEncoded();
            var pub = ((Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters)pair.Public).GetEncoded();
            return (priv, pub);
        }
    }

    /// <summary>Bilet imzalama (sunucu tarafı).</summary>
    public sealed class TicketSigner
    {
        private readonly Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters _key;

        public TicketSigner(byte[] privateKey) =>
            _key = new Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters(privateKey, 0);

        /// <summary>Bilet özünün canonical baytlarını imzalar, Base64 döner.</summary>
        public string Sign(ConnectionTicket ticket)
        {
            var data = ticket.CanonicalBytes();
            // Plain Ed25519 without context, over exactly the bytes from CanonicalBytes.
            var signer = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
            signer.Init(true, _key);
            signer.BlockUpdate(data, 0, data.Length);
            return Convert.ToBase64String(signer.GenerateSignature());
        }
    }

    /// <summary>Bilet doğrulama (istemci tarafı — gömülü açık anahtarla).</summary>
    public sealed class TicketVerifier
    {
        private readonly Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters _key;

        public TicketVerifier(byte[] publicKey) =>
            _key = new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(publicKey, 0);

        public TicketVerifier(string publicKeyBase64) :
            this(Convert.FromBase64String(publicKeyBase64)) { }

        public bool Verify(ConnectionTicket ticket, string signatureBase64)
        {
            try
            {
                var data = ticket.CanonicalBytes();
                // Malformed Base64 throws here, and the catch turns that into false.
                var sig = Convert.FromBase64String(signatureBase64);
                var verifier = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
                verifier.Init(false, _key);
                verifier.BlockUpdate(data, 0, data.Length);
                return verifier.VerifySignature(sig);
            }
            catch
            {
                return false;
            }
        }
    }
}
namespace EvleLia.Protocol
{
    public static class Json
    {
        /// <summary>Paylaşılan seçenekler — adlar büyük/küçük harf duyarsız okunur, null alanlar yazılmaz.</summary>
        public static readonly JsonSerializerOptions Options = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNameCaseInsensitive = true
        };
    }

    public static class MsgKind
    {
        // istemci → sunucu
        public const string Login = "login";
        public const string Verify = "verify";          // 2FA kodu doğrulama
        public const string ResendCode = "resend";      // 2FA kodunu yeniden gönder
        public const string Register = "register";      // viewer: 9 hane + anahtar + bilet
        public const string Connect = "connect";        // viewer: host ID (+ bilet)
        public const string Approve = "approve";
        public const string Bye = "bye";
        public const string Logout = "logout";
        public const string Feedback = "feedback";      // → Destek Merkezi'ne (oturumsuz da)
        public const string ChangePassword = "changePassword"; // oturum içi şifre değiştirme

        // ajan UI ↔ yerel arka plan hizmeti
        public const string Presence = "presence";

        // sunucu → istemci
        public const string ChangePasswordResult = "changePasswordResult"; // {ok, message?}
        public const string PresenceResult = "presenceResult";
        public const string LoginResult = "loginResult";
        public const string TwoFactorRequired = "twofa";  // {email, expiresUnix} — kod gönderildi
        public const string Registered = "registered";  // host kabulde
        public const string Incoming = "incoming";      // host'a: gelen bağlantı isteği
        public const string Connecting = "connecting";  // viewer'a: operatör bilgisi (sunucu tarafından doldurulur)
        public const string Paired = "paired";          // iki tarafa: sessionId + iceServers
        public const string PeerGone = "peerGone";
        public const string Error = "error";
    }

    public static class Role
    {
        public const string Host = "host";
        public const string Viewer = "viewer";
    }
}
namespace EvleLia.Protocol
{
    /// <summary>Kablo çerçevesinin ilk baytı (ADR-0001): 1 bayt tür + yük.</summary>
    public enum FrameType : byte
    {
        Control = 0x01,
        Relay = 0x02,
        Ping = 0x03,
        Pong = 0x04,
    }

    /// <summary>Kontrol kanalı op-kodları ([ch4]'ün ilk baytı).</summary>
    public static class ControlOp
    {
        public const byte RequestElevation = 1; // istemci → host (insan tıklamasından)
        public const byte ElevationState = 2;   // host → istemci (trusted bayrağı)
        public const byte Cursor = 3;            // host → istemci (0 şekil + imleç kendisi / 1 pozisyon)
        public const byte CaptureBlocked = 4;    // host → istemci (siyah pencere nedeni: 0 none, 1 secure)
    }

    public static class Wire
    {
        public static byte[] Encode(FrameType type, ReadOnlySpan<byte> payload)
        {
            var f = new byte[1 + payload.Length];
            f[0] = (byte)type;
            payload.CopyTo(f.AsSpan(1));
            return f;
        }

        public static (FrameType Type, ReadOnlyMemory<byte> Payload) Decode(ReadOnlyMemory<byte> frame)
        {
            // Only emptiness is checked; a type byte outside FrameType passes through as a cast
            // value.
            if (frame.Length < 1) throw new ArgumentException("Boş çerçeve.");
            return ((FrameType)frame.Span[0], frame[1..]);
        }
    }
}
