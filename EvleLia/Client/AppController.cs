/*
 * Drives the client side of a relay-based remote session without any UI. It opens a RelayClient,
 * registers the machine to get its ID, and turns each control message into state changes and
 * events. When the server reports a pairing, it builds a PeerChannel plus a HostSession or
 * ViewerSession. Relay payloads are forwarded to the current PeerChannel, and teardown disposes
 * the session objects in reverse order of creation. When the relay drops, one background loop
 * replaces the RelayClient and retries with growing delays; power resume and session unlock can
 * also start that loop, and _stopped blocks it after a stop.
 */
using System.Runtime.Versioning;
using EvleLia.Diagnostics;
using EvleLia.Protocol;
using EvleLia.Session;
using Microsoft.Win32;

namespace EvleLia.Client;

/// <summary>
/// Client uygulama denetleyicisi: relay'e bağlanır, MY-ID'yi alır, gelen istekleri bilet
/// ile doğrular, eşleşmeyi kurar ve seçilen rolde oturumu başlatır.
/// UI katmanından bağımsız; olaylar aracılığıyla durumu bildirir.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AppController : IDisposable
{
    /// <summary>
    /// Read for the relay URL, the server key, the fingerprint and the saved credentials; nothing
    /// in this class writes back to it.
    /// </summary>
    private readonly ClientConfig _cfg;

    // Hat düşünce arka plan yeniden-bağlantı döngüsü yeni bir RelayClient kurar.
    private RelayClient _relay;

    /// <summary>
    /// Stays null when the config has no key or the key fails to parse; HandleIncoming then rejects
    /// every incoming request.
    /// </summary>
    private TicketVerifier? _verifier;
    /// <summary>
    /// Set by StopAsync or Dispose and never cleared; checked before a loop starts and on each pass
    /// of the loop, including right after the delay.
    /// </summary>
    private bool _stopped;
    /// <summary>
    /// Holds the running reconnect task so StartReconnect can tell whether a loop is still alive.
    /// </summary>
    private Task? _reconnectLoop;
    /// <summary>Kopma ve uyanma StartReconnect'i aynı anda farklı iş parçacıklarından çağırabilir.</summary>
    private readonly object _reconnectGate = new();

    /// <summary>
    /// _peer exists from pairing until teardown; at most one of _host and _viewer is set, chosen by
    /// the role in HandlePaired.
    /// </summary>
    private PeerChannel? _peer;
    private HostSession? _host;
    private ViewerSession? _viewer;

    public string? MyId { get; private set; }
    public string? MyFullName { get; private set; }
    public string? MyEmail { get; private set; }
    public bool IsLoggedIn { get; private set; }

    /// <summary>Bağlantı isteğini gönderen operatörün adı (UI onay ekranında gösterir).</summary>
    public string? LastOperatorName { get; private set; }

    /// <summary>Son oturumun kimliği (puanla ilişkilendirmek için).</summary>
    public string? LastSessionId { get; private set; }

    /// <summary>
    /// Tags the feedback with LastSessionId, which teardown does not clear, so feedback can be sent
    /// after the session has ended. A rating of 0 or below and a blank message are sent as null.
    /// </summary>
    public Task SendFeedbackAsync(bool? resolved, int rating, string? message)
        => _relay.SendControlAsync(new ControlMessage
        {
            Kind = "feedback",
            SessionId = LastSessionId,
            Resolved = resolved,
            Rating = rating > 0 ? rating : null,
            Message = string.IsNullOrWhiteSpace(message) ? null : message,
        });

    // Olaylar (UI bunlara abone olur; UI iş parçacığı Invoke ile yönlendirilir — UI tarafı sorumlu)
    public event Action<string>? MyIdReady;
    public event Action<bool, string>? LoginResult; // (başarı, ad veya hata)
    /// <summary>Sunucu 2FA kodu istedi; maskelenmiş numara UI'da gösterilir.</summary>
    public event Action<string>? TwoFactorRequired;
    public event Action<string, string>? IncomingRequest; // (operatör adı, sessionId)
    public event Action? Connecting;
    public event Action<string, ViewerSession?>? SessionStarted; // rol, viewer ise oturum
    public event Action<string>? SessionEnded;
    public event Action<string>? Status; // serbest durum mesajı
    public event Action<string, string>? ServerError; // (kod, mesaj)
    /// <summary>Hat düştü — UI'da "yeniden bağlanıyor" gösterilir.</summary>
    public event Action<string>? ConnectionLost;
    /// <summary>Relay'dan bağlantı düştü; arka plan yeniden bağlanırken geri sayım sn ve deneme.</summary>
    public event Action<int, int>? Reconnecting;
    /// <summary>Yeniden bağlandı.</summary>
    public event Action? Reconnected;

    /// <summary>
    /// The relay is created here but not connected; StartAsync must be called to connect and
    /// register. An unparsable key is only logged, so the app still starts with _verifier null.
    /// </summary>
    public AppController(ClientConfig cfg)
    {
        _cfg = cfg;
        _relay = NewRelay();
        if (!string.IsNullOrWhiteSpace(cfg.ServerPublicKeyBase64))
        {
            try
            {
                _verifier = new TicketVerifier(cfg.ServerPublicKeyBase64);
            }
            catch
            {
                Log.Warn("Gömülü sunucu açık anahtarı okunamadı.");
            }
        }

        // Uyku/uyanma ve oturum kilidi algılayıcıları
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        // Both handlers are on static system events, so Dispose unsubscribes them.
        SystemEvents.SessionSwitch += OnSessionSwitch;
    }

    /// <summary>
    /// Each new RelayClient gets its own subscriptions. The relay callback reads _peer at call
    /// time, so payloads that arrive before pairing or after teardown are ignored.
    /// </summary>
    private RelayClient NewRelay()
    {
        var r = new RelayClient(_cfg.ServerWsUrl);
        r.ControlReceived += OnControl;
        r.RelayReceived += p =>
        {
            _peer?.OnRelay(p);
        };
        r.Disconnected += OnDisconnected;
        return r;
    }

    /// <summary>
    /// Exceptions from the first connect or register propagate to the caller; only a drop reported
    /// through Disconnected starts the reconnect loop.
    /// </summary>
    public async Task StartAsync()
    {
        Status?.Invoke("Sunucuya bağlanılıyor...");
        await ConnectAndIdentifyAsync(isReconnect: false);
    }

    // Yeni Relay bağlantısı + kimlik tanıtımı. İlk açılış ve otomatik yeniden bağlanma
    // ortak: kayıt (bu makineyi tanıt → MY-ID). Yeniden bağlanmada kayıtlı kimlik
    // bilgisi varsa oturum sessizce yeniden açılır.
    private async Task ConnectAndIdentifyAsync(bool isReconnect)
    {
        // Register is sent on every new connection; the "registered" reply then sets MyId through
        // OnControl.
        await _relay.ConnectAsync();
        await _relay.SendControlAsync(new ControlMessage
        {
            Kind = "register",
            Fingerprint = _cfg.Fingerprint,
            MachineName = Environment.MachineName,
        });
        // Only reconnects replay the saved login; the first start leaves login to LoginAsync. With
        // no stored credentials, or when decryption fails, the reconnection stays unauthenticated.
        if (isReconnect && _cfg.TryGetSavedCredentials(out var savedUser, out var savedPass))
        {
            await _relay.SendControlAsync(new ControlMessage
            {
                Kind = "login",
                User = savedUser,
                Pass = savedPass,
                Fingerprint = _cfg.Fingerprint,
                MachineName = Environment.MachineName,
                PublicIp = PublicIpResolver.Cached,
            });
        }
    }

    /// <summary>
    /// The login flag and the session are cleared before ConnectionLost fires, so handlers see no
    /// stale session; StartReconnect then returns at once if the controller was stopped.
    /// </summary>
    private void OnDisconnected(string reason)
    {
        Log.Warn("Sunucu bağlantısı koptu: " + reason);
        IsLoggedIn = false;
        TeardownSession("Sunucu bağlantısı koptu.");
        ConnectionLost?.Invoke(reason);
        StartReconnect();
    }

    private void StartReconnect()
    {
        if (_stopped)
        {
            return;
        }

        // Döngü ZATEN çalışıyorsa tekrar başlatma. The check and the start are one step under the
        // lock, so two callers at once cannot both start a loop.
        lock (_reconnectGate)
        {
            // A finished loop, whether it succeeded or exited on stop, counts as not running, so a
            // later drop can start a new one.
            var t = _reconnectLoop;
            if (t != null && !t.IsCompleted)
            {
                return;
            }

            // Task.Run keeps the loop off the caller's thread, which may be a relay callback or a
            // system-event thread.
            _reconnectLoop = Task.Run(ReconnectLoopAsync);
        }
    }

    // Artan bekleme: 2, 4, 8, 15, 30 — sonra 30'da sabit (sınırsız deneme, başarıya kadar).
    private static readonly int[] BackoffSeconds = [2, 4, 8, 15, 30];

    /// <summary>
    /// Wait per attempt: attempt 1 uses index 0 (2 s) and attempt 3 uses index 2 (8 s). Attempt 6
    /// and later use index min(5,4)=4, so 30 s. Reconnecting reports each wait before it begins.
    /// </summary>
    private async Task ReconnectLoopAsync()
    {
        var attempt = 1;
        while (!_stopped)
        {
            var wait = BackoffSeconds[Math.Min(attempt - 1, BackoffSeconds.Length - 1)];
            Reconnecting?.Invoke(wait, attempt);
            await Task.Delay(TimeSpan.FromSeconds(wait));
            if (_stopped)
            {
                return;
            }

            try
            {
                // The field is swapped before the old client is disposed, so public calls during
                // the swap go to the new client. If disposing the old client raises its
                // Disconnected, StartReconnect sees this loop still running and returns. Disposal
                // errors are swallowed.
                var old = _relay;
                _relay = NewRelay();
                try
                {
                    old.Dispose();
                }
                catch
                {
                }

                // When this throws, the new client stays in _relay and is replaced on the next
                // attempt.
                await ConnectAndIdentifyAsync(isReconnect: true);
                Log.Info($"Sunucuya yeniden bağlanıldı ({attempt}. denemede).");
                Reconnected?.Invoke();
                return;
            }
            catch (Exception ex)
            {
                Log.Warn($"Yeniden bağlanma denemesi {attempt} başarısız: {ex.Message}");
            }

            // Only the index into BackoffSeconds is capped; attempt itself keeps counting.
            attempt++;
        }
    }

    // Uykudan dönüş: TCP ölü bağlantıyı saatlerce fark etmeyebiliyor — uyanınca tazele.
    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Suspend and every other mode are ignored; only resume triggers a check.
        if (e.Mode != PowerModes.Resume)
        {
            return;
        }

        Log.Info("Bilgisayar uykudan döndü — bağlantı tazeleniyor.");
        NudgeReconnect();
    }

    // Kilit açılınca: soket sessizce ölmüş olabilir.
    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        // Logon is handled like unlock; lock and every other reason are ignored.
        if (e.Reason is not (SessionSwitchReason.SessionUnlock or SessionSwitchReason.SessionLogon))
        {
            return;
        }

        Log.Info("Oturum kilidi açıldı — bağlantı kontrol ediliyor.");
        NudgeReconnect();
    }

    private void NudgeReconnect()
    {
        // A relay that reports itself connected is left alone. Otherwise StartReconnect either
        // finds a loop running and returns, or starts one.
        if (_stopped || _relay.IsConnected)
        {
            return;
        }

        StartReconnect();
    }

    // --- Oturum işlemleri ---


    public Task LoginAsync(string user, string pass) => _relay.SendControlAsync(new ControlMessage
    {
        Kind = "login",
        User = user,
        Pass = pass,
        Fingerprint = _cfg.Fingerprint,
        MachineName = Environment.MachineName,
        PublicIp = PublicIpResolver.Cached,
    });

    /// <summary>2FA: SMS kodunu sunucuya yolla — onay/red LoginResult olayından gelir.</summary>
    public Task VerifyCodeAsync(string code) =>
        _relay.SendControlAsync(new ControlMessage { Kind = "verify", Code = code });

    /// <summary>
    /// Raised from OnControl on the "changePasswordResult" and "presenceResult" replies.
    /// </summary>
    public event Action<bool, string>? PasswordChangeResult; // (başarı, mesaj)
    public event Action<string[]>? PresenceResult;           // (çevrimiçi ID'ler)

    /// <summary>Parola değiştir.</summary>
    public Task ChangePasswordAsync(string oldPass, string newPass) =>
        _relay.SendControlAsync(new ControlMessage
        {
            Kind = "changePassword", Pass = oldPass, NewPass = newPass,
        });

    /// <summary>Çevrimiçi durum sorgusu (yalnız listedeki ID'ler için).</summary>
    public Task QueryPresenceAsync(string[] ids) =>
        _relay.SendControlAsync(new ControlMessage { Kind = "presence", Ids = ids });

    /// <summary>SMS kodunu tekrar iste.</summary>
    public Task ResendCodeAsync() =>
        _relay.SendControlAsync(new ControlMessage { Kind = "resend" });

    /// <summary>
    /// Sends the request only; the "connecting" reply sets CurrentSessionId, and "paired" later
    /// builds the session.
    /// </summary>
    public Task ConnectAsync(string targetId) => _relay.SendControlAsync(new ControlMessage { Kind = "connect", TargetId = targetId });

    /// <summary>
    /// Oturumu kapatır: yerel giriş bilgilerini temizler ve sunucuya çıkış bildirir.
    /// </summary>
    public async Task LogoutAsync()
    {
        // Local state is cleared before sending, so the app shows as logged out even if the send
        // fails; send errors are swallowed. Saved credentials in the config are left as they are.
        IsLoggedIn = false;
        MyFullName = null;
        MyEmail = null;
        try
        {
            await _relay.SendControlAsync(new ControlMessage { Kind = "logout" });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Used by the UI after IncomingRequest, and by HandleIncoming to reject tickets that fail
    /// verification.
    /// </summary>
    public Task ApproveAsync(string sessionId, bool accept)
        => _relay.SendControlAsync(new ControlMessage { Kind = "approve", SessionId = sessionId, Accept = accept });

    public async Task EndSessionAsync()
    {
        // "bye" is sent only once a PeerChannel exists. A request still waiting for approval is
        // ended locally, without notifying the server.
        var sid = _peer is not null ? CurrentSessionId : null;
        if (sid is not null)
        {
            await _relay.SendControlAsync(new ControlMessage { Kind = "bye", SessionId = sid });
        }

        TeardownSession("Oturum sonlandırıldı.");
    }

    /// <summary>
    /// Set by a "connecting" reply or an accepted incoming ticket, replaced by the paired session
    /// ID, and cleared by teardown; unlike LastSessionId it does not outlive a session.
    /// </summary>
    private string? CurrentSessionId { get; set; }

    /// <summary>
    /// Runs on whatever thread the relay raises ControlReceived on; kinds not listed fall through
    /// the switch and are ignored.
    /// </summary>
    private void OnControl(ControlMessage msg)
    {
        switch (msg.Kind)
        {
            case "registered":
                MyId = msg.DeviceId;
                Log.Info("Cihaz kaydedildi. Bu makinenin ID'si: " + MyId);
                // MyIdReady and the ready status fire only when the server actually sent an ID.
                if (MyId is not null)
                {
                    MyIdReady?.Invoke(MyId);
                    Status?.Invoke("Hazır.");
                }

                return;

            case "loginResult":
                // Anything but an explicit true counts as failure. Name and email are copied
                // either way, and the event carries the name on success and the server message
                // otherwise.
                IsLoggedIn = msg.Ok == true;
                MyFullName = msg.FullName;
                MyEmail = msg.Email;
                Log.Info(IsLoggedIn ? "Giriş başarılı: " + msg.FullName : "Giriş BAŞARISIZ: " + msg.Message);
                LoginResult?.Invoke(IsLoggedIn, IsLoggedIn ? msg.FullName! : msg.Message!);
                return;

            case "twofa":
                Log.Info("2FA istendi — SMS gönderildi: " + msg.MaskedPhone);
                TwoFactorRequired?.Invoke(msg.MaskedPhone!);
                return;

            case "changePasswordResult":
                PasswordChangeResult?.Invoke(msg.Ok == true, msg.Message!);
                return;

            case "presenceResult":
                // A missing list becomes an empty array, so subscribers never receive null.
                PresenceResult?.Invoke(msg.OnlineIds ?? []);
                return;

            case "incoming":
                HandleIncoming(msg);
                return;

            case "connecting":
                CurrentSessionId = msg.SessionId;
                Log.Info("Bağlantı isteği gönderildi, hedefin onayı bekleniyor. oturum=" + msg.SessionId);
                Connecting?.Invoke();
                return;

            case "paired":
                HandlePaired(msg);
                return;

            case "peerGone":
                Log.Info("Karşı taraf ayrıldı: " + msg.Reason);
                TeardownSession(msg.Reason ?? "Karşı taraf ayrıldı.");
                return;

            case "error":
                Log.Warn("Sunucu hatası [" + msg.Code + "]: " + msg.Message);
                // A missing code or message is replaced by a default text.
                ServerError?.Invoke(msg.Code ?? "error", msg.Message ?? "Bilinmeyen hata.");
                return;
        }
    }

    private void HandleIncoming(ControlMessage msg)
    {
        // Bağlantı isteği geldi: biletin sunucu tarafından imzalandığını doğrula.
        // Geçersizse isteği otomatik reddet.
        if (msg.Ticket is null || msg.Signature is null)
        {
            // Without a ticket there is no session ID to reject, so the request is dropped without
            // a reply.
            Log.Warn("Eksik bilet — istek yok sayıldı.");
            return;
        }

        // All three checks must pass: the signature verifies, the ticket has not expired at the
        // current Unix second, and it targets this machine's MyId. With no verifier the first
        // check is false, so every ticket is rejected.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var ok = _verifier?.Verify(msg.Ticket, msg.Signature) == true
                 && !msg.Ticket.IsExpired(now)
                 && msg.Ticket.TargetId == MyId;
        if (!ok)
        {
            Log.Warn("Bilet doğrulanamadı — istek otomatik reddediliyor.");
            // The rejection is fire-and-forget so OnControl returns at once; the outcome of the
            // send is not observed.
            _ = ApproveAsync(msg.Ticket.SessionId, accept: false);
            if (_verifier is null)
            {
                Status?.Invoke("UYARI: Sunucu açık anahtarı yapılandırılmamış — bağlantılar doğrulanamıyor.");
            }

            return;
        }

        Log.Info($"Gelen bağlantı isteği — bilet imzası DOĞRULANDI. operatör='{msg.Ticket.OperatorName}' " +
                 $"oturum={msg.Ticket.SessionId}. Kullanıcı onayı bekleniyor.");
        // The session ID is stored before the user decides, so EndSessionAsync and later replies
        // can refer to it.
        CurrentSessionId = msg.Ticket.SessionId;
        LastOperatorName = msg.Ticket.OperatorName;
        IncomingRequest?.Invoke(msg.Ticket.OperatorName, msg.Ticket.SessionId);
    }

    private void HandlePaired(ControlMessage msg)
    {
        // A missing role defaults to host. A missing session ID falls back to the one recorded
        // earlier, then to an empty string.
        var role = msg.Role ?? "host";
        var sid = msg.SessionId ?? CurrentSessionId ?? "";
        CurrentSessionId = sid;
        LastSessionId = sid;

        Log.Info($"Eşleşme tamam — rol={role}, oturum={sid}. E2E el sıkışma başlıyor.");
        // Only the viewer opens the end-to-end handshake; the host waits for it.
        var initiator = role == "viewer"; // İstemci başlatır; host bekler.
        _peer = new PeerChannel(_relay, sid, initiator);
        // File events are re-raised on the controller, so the UI subscribes once here instead of
        // to each new PeerChannel.
        _peer.FileReceived += p => FileReceived?.Invoke(p);
        _peer.FileProgress += (n, pct, sending) => FileProgress?.Invoke(n, pct, sending);

        if (role == "host")
        {
            // Capture starts only when the channel reports Ready, followed by the current
            // elevation state. The null-conditional calls cover a teardown that happens before
            // Ready.
            _host = new HostSession(_peer, 0, 30);
            _host.ElevationRequested += () => ElevationRequested?.Invoke();
            _host.ClipboardText += text => HostClipboardText?.Invoke(text);
            _peer.Ready += () =>
            {
                _host?.Start();
                _ = _host?.ReportElevationAsync(Elevation.IsElevated);
                Status?.Invoke("Ekran paylaşılıyor.");
            };
            // SessionStarted fires at once for both roles, before the handshake finishes; a viewer
            // gets its session object, a host gets null.
            SessionStarted?.Invoke("host", null);
        }
        else
        {
            _viewer = new ViewerSession(_peer);
            SessionStarted?.Invoke("viewer", _viewer);
        }

        // Started last, so every handler above is attached before handshake traffic begins; the
        // returned task is not awaited.
        _peer.StartAsync();
    }

    /// <summary>
    /// Works with no session: null checks skip missing parts, and SessionEnded fires on every call.
    /// </summary>
    private void TeardownSession(string reason)
    {
        _host?.Dispose();
        _host = null;
        _viewer?.Dispose();
        _viewer = null;
        _peer?.Dispose();
        _peer = null;
        CurrentSessionId = null;
        SessionEnded?.Invoke(reason);
    }

    public async Task StopAsync()
    {
        // _stopped is set first, so a Disconnected raised while closing does not start a
        // reconnect.
        _stopped = true;
        TeardownSession("Kapatılıyor.");
        await _relay.CloseAsync();
    }

    public void Dispose()
    {
        // The static system events are unsubscribed first, so no resume or unlock can nudge a
        // reconnect during disposal. The relay is disposed rather than closed as in StopAsync.
        _stopped = true;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        TeardownSession("Kapatıldı.");
        _relay.Dispose();
    }

    /// <summary>
    /// These forwarders return a completed task and do nothing when no matching session exists.
    /// </summary>
    public Task SendHostClipboardAsync(string text)
        => _host?.SendClipboardAsync(text) ?? Task.CompletedTask;

    /// <summary>Host: yükseltme isteğinin sonucunu (reddedildiyse ya da başlatılamadıysa false) bildirir.</summary>
    public Task ReportElevationAsync(bool elevated)
        => _host?.ReportElevationAsync(elevated) ?? Task.CompletedTask;

    /// <summary>Canlı oturumda karşı tarafa dosya gönderir.</summary>
    public Task SendFileAsync(string path)
        => _peer?.SendFileAsync(path, -1, -1) ?? Task.CompletedTask;

    /// <summary>
    /// Forwarded from HostSession; the UI answers with ReportElevationAsync.
    /// </summary>
    public event Action? ElevationRequested;
    
    /// <summary>Host panosu değişti.</summary>
    public event Action<string>? HostClipboardText;

    // Dosya aktarım ilerlemesi (ad, yüzde, gönderiliyor mu)
    public event Action<string, int, bool>? FileProgress;

    // Dosya alındı (yol).
    public event Action<string>? FileReceived;
}
