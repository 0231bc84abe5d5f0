using System.Net.WebSockets;
using System.Text.Json;
using EvleLia.Diagnostics;
using EvleLia.Protocol;

namespace EvleLia.Session;

/// <summary>
/// Relay sunucusuna tek WebSocket bağlantısı. Her ikili mesaj bir Wire çerçevesidir
/// (Control = JSON, Relay = eşe giden opak baytlar, Ping/Pong = canlı tutma).
/// Olaylar arka plandaki alım döngüsünün iş parçacığında gelir. Bir örnek yalnız bir kez bağlanır.
/// </summary>
public sealed class RelayClient : IDisposable
{
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(20);

    private readonly Uri _uri;
    private readonly ClientWebSocket _ws = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private volatile bool _closing;
    private int _disconnected;
    private long _lastReceiveTicks;
    private volatile string? _timedOut;

    public event Action<ControlMessage>? ControlReceived;
    public event Action<ReadOnlyMemory<byte>>? RelayReceived;
    /// <summary>Kurulu bağlantı bizim CloseAsync/Dispose'umuz dışında bir nedenle bitince, bir kez.</summary>
    public event Action<string>? Disconnected;

    public RelayClient(string url) => _uri = new Uri(url);

    public bool IsConnected => !_closing && _ws.State == WebSocketState.Open;

    /// <summary>Bağlanır ve alım döngüsünü başlatır; bağlanamazsa hata fırlatır.</summary>
    public async Task ConnectAsync()
    {
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token))
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            await _ws.ConnectAsync(_uri, timeout.Token);
        }

        _lastReceiveTicks = DateTime.UtcNow.Ticks;
        _ = Task.Run(ReceiveLoopAsync);
        _ = Task.Run(KeepAliveLoopAsync);
    }

    public Task SendControlAsync(ControlMessage msg)
        => SendFrameAsync(Wire.Encode(FrameType.Control, JsonSerializer.SerializeToUtf8Bytes(msg, Json.Options)));

    public Task SendRelayAsync(ReadOnlyMemory<byte> payload) => SendFrameAsync(Wire.Encode(FrameType.Relay, payload.Span));

    /// <summary>Bağlı değilken InvalidOperationException fırlatır; soketteki gönderim hep tek tektir.</summary>
    private async Task SendFrameAsync(byte[] frame)
    {
        if (!IsConnected)
        {
            throw new InvalidOperationException("Sunucuya bağlı değil.");
        }

        await _sendLock.WaitAsync(_cts.Token);
        try
        {
            await _ws.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, true, _cts.Token);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task TrySendAsync(FrameType type)
    {
        try { await SendFrameAsync(Wire.Encode(type, default)); }
        catch { }
    }

    private async Task ReceiveLoopAsync()
    {
        var reason = "Sunucu bağlantıyı kapattı.";
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }

                _lastReceiveTicks = DateTime.UtcNow.Ticks;
                // Fragments are joined until the end of the message; every message is one whole frame.
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage)
                {
                    continue;
                }

                var frame = message.ToArray();
                message.SetLength(0);
                Dispatch(frame);
            }
        }
        catch (Exception ex)
        {
            reason = _timedOut ?? ex.Message;
        }
        finally
        {
            _cts.Cancel();
        }

        // Our own CloseAsync/Dispose ends the loop silently, so the reconnect loop is not started again.
        if (!_closing && Interlocked.Exchange(ref _disconnected, 1) == 0)
        {
            Disconnected?.Invoke(reason);
        }
    }

    private void Dispatch(byte[] frame)
    {
        try
        {
            var (type, payload) = Wire.Decode(frame);
            switch (type)
            {
                case FrameType.Control:
                    var msg = JsonSerializer.Deserialize<ControlMessage>(payload.Span, Json.Options);
                    if (msg is not null) ControlReceived?.Invoke(msg);
                    break;
                case FrameType.Relay:
                    RelayReceived?.Invoke(payload);
                    break;
                case FrameType.Ping:
                    _ = TrySendAsync(FrameType.Pong);
                    break;
            }
        }
        catch (Exception ex)
        {
            // A bad frame or a failing handler must not end the connection.
            Log.Warn("Relay çerçevesi işlenemedi: " + ex.Message);
        }
    }

    /// <summary>
    /// Pings now and then; when nothing (not even a Pong) has come for three intervals the socket
    /// is taken as dead and aborted, which ends the receive loop.
    /// </summary>
    private async Task KeepAliveLoopAsync()
    {
        try
        {
            while (true)
            {
                await Task.Delay(PingInterval, _cts.Token);
                if (DateTime.UtcNow.Ticks - _lastReceiveTicks > 3 * PingInterval.Ticks)
                {
                    _timedOut = "Sunucudan yanıt gelmiyor.";
                    _ws.Abort();
                    return;
                }

                await TrySendAsync(FrameType.Ping);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Bağlantıyı düzgünce kapatır; Disconnected yükseltilmez.</summary>
    public async Task CloseAsync()
    {
        _closing = true;
        if (_ws.State != WebSocketState.Open)
        {
            return;
        }

        var locked = await _sendLock.WaitAsync(TimeSpan.FromSeconds(2));
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "kapatılıyor", timeout.Token);
        }
        catch
        {
        }
        finally
        {
            if (locked) _sendLock.Release();
        }
    }

    public void Dispose()
    {
        _closing = true;
        _cts.Cancel();
        _ws.Dispose();
    }
}
