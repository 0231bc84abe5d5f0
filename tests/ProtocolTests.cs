/*
 * Exercises the protocol library in memory. It covers signed connection tickets, the key exchange
 * and the session cipher keyed by it, the nested binary frames for video and file transfer, and
 * the JSON form of control messages. SignedTicket makes a new key pair on every call, so its
 * public key can serve as the wrong key for a ticket signed earlier. Each check pairs an encode or
 * sign step with its decode or verify step, then alters one input to make sure the reverse step
 * fails.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvleLia.Protocol;
using Xunit;

namespace EvleLia.Tests;

public class ProtocolTests
{
    /// <summary>
    /// Five-byte payload reused as plaintext and as frame body.
    /// </summary>
    private static readonly byte[] Data = [1, 2, 3, 4, 5];

    private static (ConnectionTicket Ticket, string Signature, string PublicKey) SignedTicket()
    {
        var (priv, pub) = TicketKeys.Generate();
        var ticket = new ConnectionTicket
        {
            OperatorName = "Ayşe Yılmaz", OperatorId = "123456789", TargetId = "987654321",
            SessionId = Tokens.NewSessionId(), Nonce = Tokens.NewNonce(), IssuedUnix = 1000, ExpiresUnix = 1060,
        };
        // The ticket is valid from 1000 to 1060 Unix seconds; the signature and the public key
        // come back base64-encoded.
        return (ticket, new TicketSigner(priv).Sign(ticket), Convert.ToBase64String(pub));
    }

    [Fact]
    public void DeviceIdsAndTokensHaveTheirFormats()
    {
        var id = DeviceId.Generate();
        Assert.True(DeviceId.IsValid(id));
        // IDs are nine digits with no leading zero, shown in three groups of three.
        Assert.Equal($"{id[..3]} {id[3..6]} {id[6..]}", DeviceId.Format(id));
        foreach (var bad in new[] { null, "12345678", "1234567890", "012345678", "12345678a" })
            Assert.False(DeviceId.IsValid(bad));

        Assert.Matches("^[0-9a-f]{16}$", Tokens.NewSessionId());
        Assert.Matches("^[0-9a-f]{24}$", Tokens.NewNonce());
        var token = Tokens.NewToken();
        // Thirty-two random bytes in base64 take ceil(32/3)·4 = 44 characters.
        Assert.Equal(44, token.Length);
        Assert.Equal(32, Convert.FromBase64String(token).Length);
        Assert.NotEqual(token, Tokens.NewToken());
    }

    [Fact]
    public void SignedTicketVerifiesUntilItExpires()
    {
        var (ticket, signature, publicKey) = SignedTicket();
        Assert.True(new TicketVerifier(publicKey).Verify(ticket, signature));
        // The expiry second itself still counts as valid; only a later time expires the ticket.
        Assert.False(ticket.IsExpired(ticket.ExpiresUnix));
        Assert.True(ticket.IsExpired(ticket.ExpiresUnix + 1));
    }

    [Fact]
    public void TicketVerifyRejectsTamperingWrongKeyAndBadSignature()
    {
        var (ticket, signature, publicKey) = SignedTicket();
        var verifier = new TicketVerifier(publicKey);
        // The with expression copies the record with one field changed, so the old signature must
        // stop matching. A signature that is not base64 must give false rather than throw.
        Assert.False(verifier.Verify(ticket with { TargetId = "111111111" }, signature));
        Assert.False(verifier.Verify(ticket with { ExpiresUnix = ticket.ExpiresUnix + 3600 }, signature));
        var sig = Convert.FromBase64String(signature);
        sig[0] ^= 1;
        Assert.False(verifier.Verify(ticket, Convert.ToBase64String(sig)));
        Assert.False(new TicketVerifier(SignedTicket().PublicKey).Verify(ticket, signature));
        Assert.False(verifier.Verify(ticket, "imza değil!"));
    }

    [Fact]
    public void KeyExchangeGivesOneKeyAndTheCipherWorksBothWays()
    {
        var viewerSide = new KeyExchange();
        var hostSide = new KeyExchange();
        var key = viewerSide.DeriveSessionKey(hostSide.PublicKey, "0123456789abcdef");
        Assert.Equal(32, key.Length);
        // Both sides reach the same 32-byte key from the other's public key and the same session
        // id; another session id gives another key.
        Assert.Equal(key, hostSide.DeriveSessionKey(viewerSide.PublicKey, "0123456789abcdef"));
        Assert.NotEqual(key, hostSide.DeriveSessionKey(viewerSide.PublicKey, "fedcba9876543210"));

        // The boolean marks the side, so viewer and host draw nonces from separate streams under
        // one key.
        var viewer = new SessionCipher(key, true);
        var host = new SessionCipher(hostSide.DeriveSessionKey(viewerSide.PublicKey, "0123456789abcdef"), false);
        var first = viewer.Encrypt(Data);
        var second = viewer.Encrypt(Data);
        var back = host.Encrypt(Data);
        // Each message carries 28 bytes of overhead, the first 12 of which are the nonce compared
        // below. An empty plaintext still round-trips.
        Assert.Equal(Data.Length + 28, first.Length);
        Assert.Equal(Data, host.Decrypt(first));
        Assert.Equal(Data, host.Decrypt(second));
        Assert.Equal(Data, viewer.Decrypt(back));
        Assert.Empty(host.Decrypt(viewer.Encrypt([])));
        // Aynı anahtar altında her mesajın nonce'u farklı olmalı (sayaç ve yön öneki).
        Assert.NotEqual(first.Take(12), second.Take(12));
        // A message sent in the other direction must not reuse a nonce either.
        Assert.NotEqual(first.Take(12), back.Take(12));
    }

    [Fact]
    public void CipherRejectsTamperedWrongKeyAndShortMessages()
    {
        // Sender and receiver share this key until key[0] changes, so only the edited byte or the
        // changed key can make decryption fail.
        var key = new byte[32];
        var host = new SessionCipher(key, false);
        var message = new SessionCipher(key, true).Encrypt(Data);
        // Byte 14 lies past the 12-byte nonce, inside the encrypted part.
        message[14] ^= 1;
        Assert.Throws<CryptographicException>(() => host.Decrypt(message));
        key[0] = 1;
        Assert.Throws<CryptographicException>(() => host.Decrypt(new SessionCipher(key, true).Encrypt(Data)));
        // Twenty-seven bytes is one short of the 28-byte overhead, so no valid message is this
        // short.
        Assert.Throws<CryptographicException>(() => host.Decrypt(new byte[27]));
    }

    [Fact]
    public void FramesRoundTrip()
    {
        var video = VideoPacket.Encode(42, true, 1920, 1080, Data);
        // The layers nest as video packet inside media frame inside a Relay wire frame, and are
        // peeled off in reverse order.
        var (type, payload) = Wire.Decode(Wire.Encode(FrameType.Relay, MediaFrame.Wrap(MediaChannel.Video, video)));
        Assert.Equal(FrameType.Relay, type);
        var (channel, body) = MediaFrame.Unwrap(payload);
        Assert.Equal(MediaChannel.Video, channel);
        var (frameId, keyframe, width, height, videoData) = VideoPacket.Decode(body);
        Assert.Equal((42u, true, 1920, 1080), (frameId, keyframe, width, height));
        Assert.Equal(Data, videoData.ToArray());
        Assert.False(VideoPacket.Decode(VideoPacket.Encode(1, false, 1, 1, Data)).Keyframe);

        // The size exceeds int.MaxValue, so it must travel as 64 bits; the non-ASCII file name
        // must round-trip too.
        var start = FileTransfer.Start("rapor ş.pdf", 5_000_000_000, 250, 750);
        Assert.Equal(FileTransfer.OpStart, FileTransfer.Op(start));
        Assert.Equal(("rapor ş.pdf", 5_000_000_000L, 250, 750), FileTransfer.ParseStart(start));
        var chunk = FileTransfer.Chunk(Data);
        Assert.Equal(FileTransfer.OpChunk, FileTransfer.Op(chunk));
        Assert.Equal(Data, FileTransfer.ParseChunk(chunk).ToArray());
        Assert.Equal(FileTransfer.OpEnd, FileTransfer.Op(FileTransfer.End()));
        Assert.Equal(FileTransfer.OpCancel, FileTransfer.Op(FileTransfer.Cancel()));

        // Directory parts are dropped, and a blank name falls back to dosya.
        Assert.Equal("passwd", FileTransfer.SafeFileName("../../etc/passwd"));
        Assert.Equal("dosya", FileTransfer.SafeFileName(" "));
    }

    [Fact]
    public void EmptyAndLegacyFrames()
    {
        Assert.Throws<ArgumentException>(() => Wire.Decode(ReadOnlyMemory<byte>.Empty));
        // An empty file-transfer message reads as op 0 instead of throwing, unlike Wire.Decode.
        Assert.Equal(0, FileTransfer.Op(ReadOnlyMemory<byte>.Empty));
        var start = FileTransfer.Start("eski.txt", 12, 5, 6);
        // Cutting the last 8 bytes removes the two trailing ints, which then parse as -1 each.
        Assert.Equal(("eski.txt", 12L, -1, -1), FileTransfer.ParseStart(start.AsMemory(0, start.Length - 8)));
    }

    [Fact]
    public void ControlMessageJsonIsCamelCaseWithoutNulls()
    {
        var (ticket, signature, _) = SignedTicket();
        var json = JsonSerializer.Serialize(
            new ControlMessage { Kind = MsgKind.Incoming, Ticket = ticket, Signature = signature }, Json.Options);
        // Enum values serialize as lowercase strings, names are camelCase, and expiresUnix closes
        // the nested ticket object.
        Assert.StartsWith("{\"kind\":\"incoming\",", json);
        Assert.Contains("\"ticket\":{\"operatorName\":", json);
        Assert.Contains("\"expiresUnix\":1060}", json);
        Assert.DoesNotContain(":null", json);

        var back = JsonSerializer.Deserialize<ControlMessage>(Encoding.UTF8.GetBytes(json), Json.Options)!;
        // The ticket compares by value, so the round trip must restore every field.
        Assert.Equal((MsgKind.Incoming, ticket, signature), (back.Kind, back.Ticket, back.Signature));
    }
}
