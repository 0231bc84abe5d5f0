// Stand-in for the product's relay server, which is not part of this repository: a small working
// replacement so that clients can be run against each other on one machine. It speaks the
// client's relay protocol (AppController, RelayClient) over one WebSocket endpoint, /evlelia/ws.
// Start: dotnet run --project stubs/relay -- --urls http://127.0.0.1:5080 [--data DIR] [--ticket-key BASE64]
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using EvleLia.Protocol;

// Runs a small ASP.NET relay that loads accounts from users.json (copied from the app folder when
// missing), device IDs from devices.json and an Ed25519 ticket key, then serves /ip and one
// WebSocket endpoint. ServeAsync reads frames from a connection: Ping gets a Pong, Relay frames
// pass to the paired Peer, and Control messages are handled under gate by Handle, which changes
// the shared online and sessions maps and queues replies in an outbox that DeliverAsync sends once
// the lock is released. A client is expected to register, log in (with a six-digit code when the
// account has a phone and the fingerprint is not yet verified), then connect. Connect sends the
// target a signed ticket that is valid for 60 seconds. The target's approve pairs the two
// connections, and bye or a dropped socket ends the session and sends peerGone to the other side.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

// Data folder: users.json (accounts) and devices.json (fingerprint → device ID, written at run time).
var dataDir = Path.GetFullPath(app.Configuration["data"] ?? app.Environment.ContentRootPath);
Directory.CreateDirectory(dataDir);
var usersPath = Path.Combine(dataDir, "users.json");
var devicesPath = Path.Combine(dataDir, "devices.json");
if (!File.Exists(usersPath))
{
    File.Copy(Path.Combine(AppContext.BaseDirectory, "users.json"), usersPath);
}

var fileJson = new JsonSerializerOptions(JsonSerializerDefaults.Web)
{
    WriteIndented = true,
    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
};
var accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(usersPath), fileJson)!;
var devices = File.Exists(devicesPath)
    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(devicesPath))!
    : new Dictionary<string, string>();

// Ticket key: --ticket-key or EVLELIA_TICKET_KEY (Base64 of the 32-byte Ed25519 private key); without
// one a fresh pair, whose public half goes into the clients' ServerPublicKeyBase64.
var keyText = app.Configuration["ticket-key"] ?? Environment.GetEnvironmentVariable("EVLELIA_TICKET_KEY");
var privateKey = string.IsNullOrWhiteSpace(keyText) ? TicketKeys.Generate().PrivateKey : Convert.FromBase64String(keyText);
var publicKey = new Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters(privateKey, 0).GeneratePublicKey().GetEncoded();
Say("Ticket public key (ServerPublicKeyBase64): " + Convert.ToBase64String(publicKey));
var signer = new TicketSigner(privateKey);

// All state below is guarded by gate; messages are sent after leaving it.
var gate = new object();
var online = new Dictionary<string, Conn>();      // device ID → its newest connection
var sessions = new Dictionary<string, Session>(); // session ID → session

app.UseWebSockets();
// Stands in for the public-IP look-up service that the client asks at launch (PublicIpResolver).
app.MapGet("/ip", (HttpContext context) => context.Connection.RemoteIpAddress?.ToString() ?? "");
app.Map("/evlelia/ws", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }

    var conn = new Conn(await context.WebSockets.AcceptWebSocketAsync());
    try
    {
        await ServeAsync(conn);
    }
    catch (Exception)
    {
        // A dropped socket ends here; its session ends the same way as with bye.
    }

    var outbox = new List<(Conn, ControlMessage)>();
    lock (gate)
    {
        if (conn.DeviceId is not null && online.GetValueOrDefault(conn.DeviceId) == conn)
        {
            online.Remove(conn.DeviceId);
        }

        foreach (var s in sessions.Values.Where(s => s.Host == conn || s.Viewer == conn).ToList())
        {
            EndSession(s, conn, "Karşı tarafın bağlantısı koptu.", outbox);
        }
    }

    await DeliverAsync(outbox);
});
app.Run();

async Task ServeAsync(Conn conn)
{
    var buffer = new byte[64 * 1024];
    using var message = new MemoryStream();
    while (true)
    {
        var result = await conn.Socket.ReceiveAsync(buffer, CancellationToken.None);
        if (result.MessageType == WebSocketMessageType.Close)
        {
            await conn.CloseAsync();
            return;
        }

        message.Write(buffer, 0, result.Count);
        if (!result.EndOfMessage || message.Length == 0)
        {
            continue;
        }

        var frame = message.ToArray();
        message.SetLength(0);
        var (type, payload) = Wire.Decode(frame);
        switch (type)
        {
            case FrameType.Control:
                var outbox = new List<(Conn, ControlMessage)>();
                lock (gate)
                {
                    Handle(conn, JsonSerializer.Deserialize<ControlMessage>(payload.Span, Json.Options)!, outbox);
                }

                await DeliverAsync(outbox);
                break;
            case FrameType.Relay:
                // Forwarded unchanged, only inside a paired session.
                if (conn.Peer is { } peer)
                {
                    await peer.SendAsync(frame);
                }

                break;
            case FrameType.Ping:
                await conn.SendAsync(Wire.Encode(FrameType.Pong, payload.Span));
                break;
        }
    }
}

void Handle(Conn conn, ControlMessage m, List<(Conn To, ControlMessage Message)> outbox)
{
    void Reply(ControlMessage answer) => outbox.Add((conn, answer));
    static ControlMessage Error(string code, string message) => new() { Kind = MsgKind.Error, Code = code, Message = message };
    static ControlMessage LoginFailed(string message) => new() { Kind = MsgKind.LoginResult, Ok = false, Message = message };

    void SignIn(Account account)
    {
        conn.Account = account;
        conn.Pending = null;
        Reply(new() { Kind = MsgKind.LoginResult, Ok = true, FullName = account.FullName, Email = account.Email });
    }

    // The code a real SMS would carry is printed instead.
    void SendCode(Account account)
    {
        conn.Code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        Say($"SMS code for {account.User}: {conn.Code}");
        var phone = account.Phone;
        Reply(new() { Kind = MsgKind.TwoFactorRequired, MaskedPhone = phone.Length <= 2 ? phone : new string('*', phone.Length - 2) + phone[^2..] });
    }

    switch (m.Kind)
    {
        case MsgKind.Register:
            if (string.IsNullOrEmpty(m.Fingerprint))
            {
                Reply(Error("bad", "Cihaz parmak izi eksik."));
                return;
            }

            if (!devices.TryGetValue(m.Fingerprint, out var id))
            {
                do
                {
                    id = DeviceId.Generate();
                }
                while (devices.ContainsValue(id));
                devices[m.Fingerprint] = id;
                File.WriteAllText(devicesPath, JsonSerializer.Serialize(devices, fileJson));
            }

            conn.DeviceId = id;
            conn.Fingerprint = m.Fingerprint;
            online[id] = conn; // a new connection for an ID replaces an older one
            Reply(new() { Kind = MsgKind.Registered, DeviceId = id });
            return;

        case MsgKind.Login:
            conn.Account = conn.Pending = null;
            conn.Fingerprint = m.Fingerprint ?? conn.Fingerprint;
            var account = accounts.Find(a => a.User == m.User);
            if (account is null || !PasswordMatches(account, m.Pass))
            {
                Reply(LoginFailed("Kullanıcı adı veya şifre hatalı."));
            }
            else if (account.Phone.Length > 0 && !account.Verified.Contains(conn.Fingerprint ?? ""))
            {
                conn.Pending = account;
                SendCode(account);
            }
            else
            {
                SignIn(account);
            }

            return;

        case MsgKind.Verify:
            if (conn.Pending is not { } pending)
            {
                Reply(LoginFailed("Önce kullanıcı adı ve şifre ile giriş yapın."));
            }
            else if (m.Code?.Trim() != conn.Code)
            {
                Reply(LoginFailed("Doğrulama kodu hatalı."));
            }
            else
            {
                pending.Verified.Add(conn.Fingerprint ?? "");
                SaveAccounts();
                SignIn(pending);
            }

            return;

        case MsgKind.ResendCode:
            if (conn.Pending is { } waiting)
            {
                SendCode(waiting);
            }
            else
            {
                Reply(Error("auth", "Önce kullanıcı adı ve şifre ile giriş yapın."));
            }

            return;

        case MsgKind.Logout:
            conn.Account = conn.Pending = null;
            return;

        case MsgKind.ChangePassword:
            var problem = conn.Account is null ? "Şifre değiştirmek için önce giriş yapın."
                : !PasswordMatches(conn.Account, m.Pass) ? "Mevcut şifre hatalı."
                : string.IsNullOrEmpty(m.NewPass) ? "Yeni şifre boş olamaz."
                : null;
            if (problem is null)
            {
                conn.Account!.PasswordSha256 = Sha256Hex(m.NewPass!);
                SaveAccounts();
            }

            Reply(new() { Kind = MsgKind.ChangePasswordResult, Ok = problem is null, Message = problem ?? "Şifreniz değiştirildi." });
            return;

        case MsgKind.Presence:
            Reply(new() { Kind = MsgKind.PresenceResult, OnlineIds = (m.Ids ?? []).Where(online.ContainsKey).ToArray() });
            return;

        case MsgKind.Connect:
            if (conn.Account is null)
            {
                Reply(Error("auth", "Bağlanmak için önce giriş yapın."));
            }
            else if (m.TargetId is null || !online.TryGetValue(m.TargetId, out var target))
            {
                Reply(Error("offline", "Bu ID'ye sahip cihaz şu anda çevrimiçi değil."));
            }
            else if (target == conn || m.TargetId == conn.DeviceId)
            {
                Reply(Error("self", "Kendi cihazınıza bağlanamazsınız."));
            }
            else
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var ticket = new ConnectionTicket
                {
                    OperatorName = conn.Account.FullName,
                    OperatorId = conn.DeviceId ?? "",
                    TargetId = m.TargetId,
                    SessionId = Tokens.NewSessionId(),
                    Nonce = Tokens.NewNonce(),
                    IssuedUnix = now,
                    ExpiresUnix = now + 60,
                };
                sessions[ticket.SessionId] = new Session(ticket.SessionId, conn, target);
                Reply(new() { Kind = MsgKind.Connecting, SessionId = ticket.SessionId });
                outbox.Add((target, new() { Kind = MsgKind.Incoming, Ticket = ticket, Signature = signer.Sign(ticket) }));
            }

            return;

        case MsgKind.Approve:
            // Only the target of a waiting session may answer it.
            if (m.SessionId is null || !sessions.TryGetValue(m.SessionId, out var asked) || asked.Host != conn || asked.Paired)
            {
                return;
            }

            if (m.Accept == true)
            {
                asked.Paired = true;
                asked.Host.Peer = asked.Viewer;
                asked.Viewer.Peer = asked.Host;
                Reply(new() { Kind = MsgKind.Paired, Role = Role.Host, SessionId = asked.Id });
                outbox.Add((asked.Viewer, new() { Kind = MsgKind.Paired, Role = Role.Viewer, SessionId = asked.Id }));
            }
            else
            {
                sessions.Remove(asked.Id);
                outbox.Add((asked.Viewer, Error("refused", "Bağlantı isteği karşı tarafta reddedildi.")));
            }

            return;

        case MsgKind.Bye:
            var ending = sessions.Values.FirstOrDefault(s => (m.SessionId is null || s.Id == m.SessionId) && (s.Host == conn || s.Viewer == conn));
            if (ending is not null)
            {
                EndSession(ending, conn, "Karşı taraf oturumu sonlandırdı.", outbox);
            }

            return;

        case MsgKind.Feedback:
            Say($"Feedback from {conn.DeviceId} ({conn.Account?.User ?? "-"}): session={m.SessionId} resolved={m.Resolved} rating={m.Rating} message={m.Message}");
            return;
    }
}

// Ends a session that one side left: the other side gets peerGone.
void EndSession(Session s, Conn leaving, string reason, List<(Conn, ControlMessage)> outbox)
{
    sessions.Remove(s.Id);
    if (s.Paired)
    {
        s.Host.Peer = s.Host.Peer == s.Viewer ? null : s.Host.Peer;
        s.Viewer.Peer = s.Viewer.Peer == s.Host ? null : s.Viewer.Peer;
    }

    outbox.Add((s.Host == leaving ? s.Viewer : s.Host, new() { Kind = MsgKind.PeerGone, Reason = reason }));
}

async Task DeliverAsync(List<(Conn To, ControlMessage Message)> outbox)
{
    foreach (var (to, message) in outbox)
    {
        await to.SendAsync(Wire.Encode(FrameType.Control, JsonSerializer.SerializeToUtf8Bytes(message, Json.Options)));
    }
}

void SaveAccounts() => File.WriteAllText(usersPath, JsonSerializer.Serialize(accounts, fileJson));

static bool PasswordMatches(Account account, string? pass) =>
    pass is not null && account.PasswordSha256.Equals(Sha256Hex(pass), StringComparison.OrdinalIgnoreCase);

static string Sha256Hex(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

// Tests read these lines from the console, so each is flushed at once.
static void Say(string line)
{
    Console.WriteLine(line);
    Console.Out.Flush();
}

/// <summary>One operator account of users.json; an empty Phone turns the two-step code off.</summary>
sealed class Account
{
    public string User { get; set; } = "";
    public string PasswordSha256 { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public List<string> Verified { get; set; } = [];
}

/// <summary>One WebSocket connection and what the relay knows about it.</summary>
sealed class Conn(WebSocket socket)
{
    private readonly SemaphoreSlim _sending = new(1, 1);

    public WebSocket Socket => socket;
    public string? DeviceId { get; set; }
    public string? Fingerprint { get; set; }
    /// <summary>The signed-in account, or null.</summary>
    public Account? Account { get; set; }
    /// <summary>The account waiting for its two-step Code.</summary>
    public Account? Pending { get; set; }
    public string? Code { get; set; }
    /// <summary>The other side of the paired session, where Relay frames go.</summary>
    public Conn? Peer { get; set; }

    public Task SendAsync(byte[] frame) =>
        OneAtATimeAsync(() => socket.SendAsync(frame.AsMemory(), WebSocketMessageType.Binary, true, CancellationToken.None).AsTask());

    public Task CloseAsync() =>
        OneAtATimeAsync(() => socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None));

    /// <summary>One send at a time per socket; a send to a socket that is gone is dropped.</summary>
    private async Task OneAtATimeAsync(Func<Task> send)
    {
        await _sending.WaitAsync();
        try
        {
            await send();
        }
        catch (Exception)
        {
        }
        finally
        {
            _sending.Release();
        }
    }
}

/// <summary>A viewer's request to a host; Paired once the host accepts.</summary>
sealed record Session(string Id, Conn Viewer, Conn Host)
{
    public bool Paired { get; set; }
}
