/*
 * Runs one session's peer link over a shared RelayClient. Until a key exists, every relay payload
 * is read as a plaintext handshake. Once both sides have swapped 32-byte public keys, each payload
 * is decrypted, unwrapped to a channel, and either handed to MediaReceived or fed to the
 * incoming-file handling. The initiator sends its key from StartAsync; the other side derives the
 * cipher when the key arrives and answers with its own. Outgoing files travel as Start, chunk, End
 * or Cancel frames through the same cipher. Incoming files are written one at a time under
 * _fileLock and deleted if cut short.
 */
using EvleLia.Client;
using EvleLia.Diagnostics;
using EvleLia.Protocol;

namespace EvleLia.Session;

/// <summary>
/// Bir oturumun relay üzerinden uçtan uca kanalı (ADR-0006, ADR-0002, ADR-0009). El sıkışma açık
/// metin (X25519 açık anahtarları); sonra her Relay yükü cipher.Encrypt(MediaFrame.Wrap(kanal, veri)).
/// Olaylar relay'in alım iş parçacığında gelir.
/// </summary>
public sealed class PeerChannel : IDisposable
{
    private readonly RelayClient _relay;
    private readonly string _sessionId;
    private readonly bool _initiator;
    private readonly KeyExchange _kx = new();
    /// <summary>
    /// The cipher is set once, on the receive thread, when the handshake arrives, and is read by
    /// senders on other threads. Null means the handshake has not finished.
    /// </summary>
    private volatile SessionCipher? _cipher;
    private volatile bool _disposed;

    // Gelen dosya (aynı anda bir tane); Dispose başka iş parçacığından gelebildiği için kilitli.
    private readonly object _fileLock = new();
    private FileStream? _inFile;
    private string _inName = "";
    /// <summary>
    /// _inSize comes from the Start frame, and _inReceived counts the chunk bytes written so far.
    /// _inPercent holds the last reported percent and starts at -1, so the first report always
    /// fires.
    /// </summary>
    private long _inSize, _inReceived;
    private int _inPercent;

    public event Action? Ready;
    public event Action<MediaChannel, ReadOnlyMemory<byte>>? MediaReceived;
    /// <summary>Gelen dosya tamamlandı (tam yol).</summary>
    public event Action<string>? FileReceived;
    /// <summary>Dosya ilerlemesi: ad, yüzde, gönderiliyor mu.</summary>
    public event Action<string, int, bool>? FileProgress;

    /// <summary>Bırakma noktası (xNorm, yNorm; -1 bilinmiyor) → kayıt klasörü. Yoksa DropTarget.DefaultFolder.</summary>
    public Func<int, int, string>? SaveDirResolver { get; set; }

    public PeerChannel(RelayClient relay, string sessionId, bool initiator)
    {
        _relay = relay;
        _sessionId = sessionId;
        _initiator = initiator;
    }

    /// <summary>Başlatan taraf (viewer) açık anahtarını gönderir; host karşılık olarak kendininkini yollar.</summary>
    public Task StartAsync() => _initiator ? SendHandshakeAsync() : Task.CompletedTask;

    private Task SendHandshakeAsync() => _relay.SendRelayAsync(MediaFrame.Wrap(MediaChannel.Handshake, _kx.PublicKey));

    public void OnRelay(ReadOnlyMemory<byte> payload)
    {
        if (_disposed || payload.Length == 0)
        {
            return;
        }

        // The field is copied to a local so the null check and the decrypt use the same instance.
        var cipher = _cipher;
        if (cipher is null)
        {
            OnHandshake(payload);
            return;
        }

        byte[] plain;
        try
        {
            plain = cipher.Decrypt(payload.Span);
        }
        catch (Exception ex)
        {
            Log.Warn("Çözülemeyen çerçeve atlandı: " + ex.Message);
            return;
        }

        // An empty plaintext has no channel byte to unwrap, so it is skipped before Unwrap.
        if (plain.Length == 0)
        {
            return;
        }

        var (channel, data) = MediaFrame.Unwrap(plain);
        // Frames on the File channel are consumed here and never reach MediaReceived.
        if (channel == MediaChannel.File)
        {
            OnFileFrame(data);
        }
        else
        {
            MediaReceived?.Invoke(channel, data);
        }
    }

    private void OnHandshake(ReadOnlyMemory<byte> payload)
    {
        var (channel, peerKey) = MediaFrame.Unwrap(payload);
        // A wrong channel or a key of any length other than 32 leaves _cipher null, so a later
        // valid handshake can still complete.
        if (channel != MediaChannel.Handshake || peerKey.Length != 32)
        {
            Log.Warn("El sıkışmadan önce beklenmeyen çerçeve atlandı.");
            return;
        }

        // The key is derived from the peer's public key together with the session id. _initiator
        // tells SessionCipher which side this is.
        _cipher = new SessionCipher(_kx.DeriveSessionKey(peerKey.ToArray(), _sessionId), _initiator);
        if (!_initiator)
        {
            // The answer is queued on the socket before Ready, so the host's first encrypted frame
            // always follows it.
            _ = SendHandshakeAsync();
        }

        Log.Info("Uçtan uca kanal hazır. oturum=" + _sessionId);
        Ready?.Invoke();
    }

    /// <summary>Kanal hazır değilse (el sıkışma bitmemiş ya da kapatılmış) sessizce yok sayılır.</summary>
    public async Task SendMediaAsync(MediaChannel channel, byte[] data)
    {
        // Uses the same local snapshot of the cipher as OnRelay. Frames sent before the handshake
        // finishes, or after Dispose, are dropped.
        var cipher = _cipher;
        if (cipher is null || _disposed)
        {
            return;
        }

        await _relay.SendRelayAsync(cipher.Encrypt(MediaFrame.Wrap(channel, data)));
    }

    private Task SendFileFrameAsync(SessionCipher cipher, byte[] frame)
        => _relay.SendRelayAsync(cipher.Encrypt(MediaFrame.Wrap(MediaChannel.File, frame)));

    /// <summary>Dosyayı Start, ChunkSize'lık parçalar ve End olarak gönderir; hata olursa Cancel.</summary>
    public async Task SendFileAsync(string path, int xNorm, int yNorm)
    {
        // Unlike SendMediaAsync, this throws when the channel is not ready, so the caller learns
        // the file was not sent.
        var cipher = _cipher ?? throw new InvalidOperationException("Oturum henüz hazır değil.");
        var name = Path.GetFileName(path);
        using var file = File.OpenRead(path);
        var size = file.Length;
        // The Start frame is sent before the try block. If it fails, no Cancel follows, and the
        // receiver never opened a file.
        await SendFileFrameAsync(cipher, FileTransfer.Start(name, size, xNorm, yNorm));
        try
        {
            var buffer = new byte[FileTransfer.ChunkSize];
            long sent = 0;
            var last = -1;
            int n;
            while ((n = await file.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await SendFileFrameAsync(cipher, FileTransfer.Chunk(buffer.AsSpan(0, n)));
                sent += n;
                Report(name, sent, size, true, ref last);
            }

            await SendFileFrameAsync(cipher, FileTransfer.End());
            // This report matters for an empty file: no chunk was reported, and size 0 yields
            // 100%. For other files the percent is already 100, so no duplicate event fires.
            Report(name, sent, size, true, ref last);
        }
        catch
        {
            // Cancel is best effort; its own failure is swallowed so that the original exception
            // is rethrown.
            try { await SendFileFrameAsync(cipher, FileTransfer.Cancel()); } catch { }
            throw;
        }
    }

    /// <summary>Yüzde değiştiğinde bildirir (boş dosya %100 sayılır).</summary>
    private void Report(string name, long done, long size, bool sending, ref int last)
    {
        // Example: done 512 of size 2048 gives 25. The multiplication is done in long, so large
        // files do not overflow.
        var percent = size > 0 ? (int)(done * 100 / size) : 100;
        // last is passed by reference so an event fires only when the integer percent changes. Two
        // chunks that both land at 25% produce one event.
        if (percent != last)
        {
            last = percent;
            FileProgress?.Invoke(name, percent, sending);
        }
    }

    private void OnFileFrame(ReadOnlyMemory<byte> frame)
    {
        string? done = null;
        lock (_fileLock)
        {
            try
            {
                switch (FileTransfer.Op(frame))
                {
                    case FileTransfer.OpStart:
                        // A new Start while a file is still open drops the old file and deletes
                        // it.
                        DropIncoming();
                        var (name, size, x, y) = FileTransfer.ParseStart(frame);
                        // The drop point from the Start frame goes to the resolver. The folder is
                        // created either way, because the resolver's folder may not exist yet.
                        var dir = SaveDirResolver?.Invoke(x, y) ?? DropTarget.DefaultFolder;
                        Directory.CreateDirectory(dir);
                        _inName = FileTransfer.SafeFileName(name);
                        _inFile = CreateFree(dir, _inName);
                        _inSize = size;
                        _inReceived = 0;
                        _inPercent = -1;
                        Log.Info($"Dosya alınıyor: {_inName} ({size} bayt) → {_inFile.Name}");
                        break;
                    // Chunk and End frames with no open file are ignored. This covers a transfer
                    // that was never started, was cancelled, or was dropped after an error.
                    case FileTransfer.OpChunk when _inFile is not null:
                        var chunk = FileTransfer.ParseChunk(frame);
                        _inFile.Write(chunk.ToArray(), 0, chunk.Length);
                        _inReceived += chunk.Length;
                        Report(_inName, _inReceived, _inSize, false, ref _inPercent);
                        break;
                    case FileTransfer.OpEnd when _inFile is not null:
                        // The path is captured under the lock, but FileReceived is raised after
                        // the lock is released, so the handler never runs under _fileLock.
                        done = _inFile.Name;
                        _inFile.Dispose();
                        _inFile = null;
                        Report(_inName, _inReceived, _inSize, false, ref _inPercent);
                        break;
                    case FileTransfer.OpCancel:
                        Log.Info("Dosya aktarımı karşı tarafça iptal edildi: " + _inName);
                        DropIncoming();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any write or parse failure deletes the partial file. The rest of that transfer's
                // chunks are then ignored because _inFile is null.
                Log.Warn("Gelen dosya yazılamadı: " + ex.Message);
                DropIncoming();
            }
        }

        if (done is not null)
        {
            Log.Info("Dosya alındı: " + done);
            FileReceived?.Invoke(done);
        }
    }

    /// <summary>Var olan dosyanın üzerine yazmaz: "ad (1).uzantı", "ad (2).uzantı"... ilk boş adı alır.</summary>
    private static FileStream CreateFree(string dir, string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        // Example: if "a.txt" exists, it tries "a (1).txt", then "a (2).txt", and so on.
        for (var i = 0; ; i++)
        {
            var path = Path.Combine(dir, i == 0 ? name : $"{stem} ({i}){ext}");
            if (File.Exists(path))
            {
                continue;
            }

            try
            {
                // CreateNew fails if the file appeared after the check. The filter retries only in
                // that case; any other IOException propagates.
                return new FileStream(path, FileMode.CreateNew, FileAccess.Write);
            }
            catch (IOException) when (File.Exists(path))
            {
            }
        }
    }

    /// <summary>Yarım kalan gelen dosyayı kapatıp siler.</summary>
    private void DropIncoming()
    {
        if (_inFile is null)
        {
            return;
        }

        var path = _inFile.Name;
        _inFile.Dispose();
        _inFile = null;
        try { File.Delete(path); } catch { }
    }

    public void Dispose()
    {
        // The flag is set first so OnRelay and the senders stop early. Taking the lock then waits
        // for any running OnFileFrame to finish before the open file is dropped.
        _disposed = true;
        lock (_fileLock)
        {
            DropIncoming();
        }

        _cipher?.Dispose();
    }
}
