/*
 * Shared setup for tests that need a live relay. TestFolders points the config and desktop folders
 * at a unique temporary root before any test runs, and deletes that root when the client
 * collection ends. RelayFixture launches the built relay on a free loopback port, collects its
 * console output and prepares two registered clients. Side wraps one AppController and turns each
 * of its events into a named blocking queue that tests read with Next. HeldLink is a
 * single-connection TCP proxy that can pause the client-to-relay direction.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using EvleLia.Client;
using EvleLia.Protocol;
using Xunit;

namespace EvleLia.Tests;

/// <summary>
/// Yapılandırma, günlük, DPAPI anahtarları ve masaüstü geçici klasöre yazılır; kullanıcınınkilere
/// dokunulmaz (Mono HOME'u açılışta okur: ~/Downloads için test csproj'u HOME'u ayrıca verir).
/// Klasör, "client" testleri bitince silinir.
/// </summary>
public sealed class TestFolders : IDisposable
{
    /// <summary>
    /// A new GUID per run keeps this run's files apart from other runs.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "evlelia-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs when the test assembly loads, before any client code reads these variables.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(Root, "Desktop"));
    }

    public void Dispose()
    {
        // Errors are swallowed, so a file still held open cannot fail the run.
        try { Directory.Delete(Root, true); } catch { }
    }
}

/// <summary>X ekranını ve yapılandırma dosyasını paylaşan testler sırayla çalışır.</summary>
[CollectionDefinition("client")]
public sealed class ClientCollection : ICollectionFixture<TestFolders>;

/// <summary>
/// Relay stand-in'i (stubs/relay) 127.0.0.1'de boş bir portta, taze veri klasörü ve bilet anahtarıyla
/// başlatır; iki AppController kayıtlı hâlde hazırdır (Viewer "mehmet" olarak girmiş, parolası kayıtlı).
/// </summary>
public sealed class RelayFixture : IDisposable
{
    private readonly List<string> _lines = new();
    private readonly string _privateKey;
    private Process? _relay;

    public int Port { get; }
    public string DataDir { get; } = Path.Combine(TestFolders.Root, "relay");
    public string PublicKey { get; }
    public Side Host { get; }
    public Side Viewer { get; }

    public RelayFixture()
    {
        // The private key goes only to the relay process, which signs tickets; clients get the
        // public key.
        var (privateKey, publicKey) = TicketKeys.Generate();
        (_privateKey, PublicKey) = (Convert.ToBase64String(privateKey), Convert.ToBase64String(publicKey));
        // Binding to port 0 lets the OS pick a free port, which is then released for the relay to
        // take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The relay must be listening before the Sides are created, since each Side's constructor
        // connects and waits for its ID.
        Start();
        Host = new Side(this);
        Viewer = new Side(this);
        // Credentials are saved before signing in, so that after a reconnect the client can sign
        // in by itself.
        Viewer.Cfg.SaveCredentials("mehmet", "mehmet123");
        SignInViewer();
    }

    /// <summary>Test iş parçacığının eşzamanlama bağlamı dışında çalıştırır ve bitmesini bekler.</summary>
    public static void Sync(Func<Task> work) => Assert.True(Task.Run(work).Wait(60_000), "İşlem bitmedi.");

    public void SignInViewer()
    {
        // Returns early when already signed in, so any test may call it first.
        if (Viewer.App.IsLoggedIn) return;
        Sync(() => Viewer.App.LoginAsync("mehmet", "mehmet123"));
        Assert.Equal(true, Viewer.Next("login")[0]);
    }

    public void Start()
    {
        // Walks up from the output folder to the solution root.
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "EvleLia.sln"))) dir = dir.Parent!;
        // Picks the most recently written relay build under any configuration folder.
        var dll = Directory.GetFiles(Path.Combine(dir.FullName, "stubs", "relay", "bin"), "EvleLia.Relay.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        _relay = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{dll}\" --urls http://127.0.0.1:{Port} --data \"{DataDir}\" --ticket-key {_privateKey}")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        // Both output streams feed one list; PulseAll wakes WaitForLine for every new line.
        DataReceivedEventHandler keep = (_, e) =>
        {
            if (e.Data is null) return;
            lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); }
        };
        _relay.OutputDataReceived += keep;
        _relay.ErrorDataReceived += keep;
        _relay.BeginOutputReadLine();
        _relay.BeginErrorReadLine();
        var sw = Stopwatch.StartNew();
        // Polls every 100 ms until a TCP connect succeeds. It fails after 60 s, or as soon as the
        // process exits, and shows all its output.
        while (!Listening())
        {
            lock (_lines) Assert.True(sw.Elapsed.TotalSeconds < 60 && !_relay.HasExited, "Relay açılmadı:\n" + string.Join("\n", _lines));
            Thread.Sleep(100);
        }
    }

    private bool Listening()
    {
        try
        {
            using var probe = new TcpClient();
            probe.Connect(IPAddress.Loopback, Port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public void Stop()
    {
        // Does nothing if the relay was never started or has already exited. Start may run again
        // afterwards with the same port and data folder.
        if (_relay is null || _relay.HasExited) return;
        _relay.Kill();
        _relay.WaitForExit();
    }

    public int LineCount { get { lock (_lines) return _lines.Count; } }

    /// <summary>Relay çıktısında from'dan sonraki ilk satırı bekler (SMS kodu oradan okunur).</summary>
    public string WaitForLine(string start, int from)
    {
        var sw = Stopwatch.StartNew();
        lock (_lines)
        {
            while (true)
            {
                // Only lines from index from onward are searched, so callers read LineCount before
                // triggering the line they expect.
                var line = _lines.Skip(from).FirstOrDefault(l => l.StartsWith(start, StringComparison.Ordinal));
                if (line is not null) return line;
                Assert.True(sw.Elapsed.TotalSeconds < 30, "Relay şu satırı yazmadı: " + start);
                // Wait releases the lock for up to 500 ms, or until a new line arrives.
                Monitor.Wait(_lines, 500);
            }
        }
    }

    public void Dispose()
    {
        // Clients are closed before the relay is killed.
        Host.Dispose();
        Viewer.Dispose();
        Stop();
    }
}

/// <summary>
/// Kendi ClientConfig'iyle bir AppController; olaylarını adlarına göre kuyruklar ve Next ile sırayla verir.
/// Viewer oturumunun kare ve pano olayları da aynı kuyruklara gelir.
/// </summary>
public sealed class Side : IDisposable
{
    private readonly ConcurrentDictionary<string, BlockingCollection<object?[]>> _events = new();

    public ClientConfig Cfg { get; }
    public AppController App { get; }

    /// <summary>Görüntüleyenin her karesinde rengi okunan ekran noktası.</summary>
    public Point Probe { get; set; }

    public Side(RelayFixture relay, string? publicKey = null, int? port = null)
    {
        // Each Side gets a random fingerprint. port lets it connect through a HeldLink, and
        // publicKey lets it trust a different ticket key.
        Cfg = new ClientConfig
        {
            Fingerprint = Guid.NewGuid().ToString("N"),
            ServerWsUrl = $"ws://127.0.0.1:{port ?? relay.Port}/evlelia/ws",
            ServerPublicKeyBase64 = publicKey ?? relay.PublicKey,
        };
        App = new AppController(Cfg);
        App.MyIdReady += id => Add("id", id);
        App.LoginResult += (ok, text) => Add("login", ok, text);
        App.TwoFactorRequired += phone => Add("twofa", phone);
        App.IncomingRequest += (op, sid) => Add("incoming", op, sid);
        App.ServerError += (code, message) => Add("error", code, message);
        App.SessionStarted += (role, session) =>
        {
            // Olay, kanal başlamadan önce gelir: ilk kare kaçmaz.
            if (session is not null)
            {
                // The pixel at Probe is read before the bitmap is disposed, and pixel is queued
                // before frame.
                session.FrameReady += (bmp, w, h) => { Add("pixel", bmp.GetPixel(Probe.X, Probe.Y)); bmp.Dispose(); Add("frame", w, h); };
                // Clipboard text from the session and from the App land in the same clip queue.
                session.ClipboardText += text => Add("clip", text);
                session.ElevationState += elevated => Add("elevated", elevated);
            }
            Add("started", role, session);
        };
        App.SessionEnded += reason => Add("ended", reason);
        App.HostClipboardText += text => Add("clip", text);
        App.ElevationRequested += () => Add("elevation");
        App.PasswordChangeResult += (ok, message) => Add("password", ok, message);
        // The cast keeps the string[] as a single argument; otherwise it would itself become the
        // params array.
        App.PresenceResult += online => Add("presence", (object)online);
        App.FileReceived += path => Add("file", path);
        App.ConnectionLost += reason => Add("lost", reason);
        App.Reconnected += () => Add("reconnected");
        RelayFixture.Sync(App.StartAsync);
        // The constructor returns only after registration has delivered the device ID.
        Next("id");
    }

    /// <summary>
    /// Queues are created on first use, so Next can wait for an event that has not been raised yet.
    /// </summary>
    private BlockingCollection<object?[]> Queue(string name) => _events.GetOrAdd(name, _ => new());

    private void Add(string name, params object?[] args) => Queue(name).Add(args);

    /// <summary>
    /// Events of one name come back in the order they were raised; waiting past the limit throws
    /// TimeoutException.
    /// </summary>
    public object?[] Next(string name, int seconds = 30)
        => Queue(name).TryTake(out var args, seconds * 1000) ? args : throw new TimeoutException("Olay gelmedi: " + name);

    public bool Has(string name) => Queue(name).Count > 0;

    /// <summary>Önceki testlerden kalan olayları atar.</summary>
    public void Drain()
    {
        // Empties every queue without blocking.
        foreach (var queue in _events.Values)
            while (queue.TryTake(out _)) { }
    }

    public void Dispose() => App.Dispose();
}

/// <summary>
/// Relay'e tek bağlantıyı taşıyan ara hat. Hold, istemciden relay'e akışı tıkalı bir ağdaki gibi durdurur:
/// istemcinin soket tamponları dolunca gönderimi bekler. Release akışı sürdürür; Sent, relay'e geçen bayttır.
/// </summary>
public sealed class HeldLink : IDisposable
{
    /// <summary>
    /// Only one connection is ever accepted.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly ManualResetEventSlim _open = new(true);
    private long _sent;

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public long Sent => Interlocked.Read(ref _sent);

    public HeldLink(int relayPort)
    {
        _listener.Start();
        Task.Run(async () =>
        {
            using var client = await _listener.AcceptTcpClientAsync();
            using var relay = new TcpClient();
            await relay.ConnectAsync(IPAddress.Loopback, relayPort);
            // The relay-to-client direction is never paused.
            _ = relay.GetStream().CopyToAsync(client.GetStream());
            var buffer = new byte[64 * 1024];
            int n;
            // _open is checked before each read. Once it is reset, the client's data stays unread,
            // its socket buffers fill, and its sends stall.
            while (_open.Wait(Timeout.Infinite) && (n = await client.GetStream().ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await relay.GetStream().WriteAsync(buffer, 0, n);
                // Counted after the write completes, with Interlocked so the test thread can read
                // Sent safely.
                Interlocked.Add(ref _sent, n);
            }
        });
    }

    public void Hold() => _open.Reset();

    public void Release() => _open.Set();

    /// <summary>İki saniye boyunca hattan bir kare geçmeyinceye (yalnız küçük paketler) kadar bekler.</summary>
    public void WaitQuiet()
    {
        long last;
        // Samples Sent every 2 s and returns once fewer than 8192 bytes passed in one interval.
        do { last = Sent; Thread.Sleep(2000); } while (Sent - last > 8192);
    }

    public void Dispose()
    {
        _listener.Stop();
        // Setting _open frees the copy loop if it is waiting, so it can end.
        _open.Set();
    }
}
