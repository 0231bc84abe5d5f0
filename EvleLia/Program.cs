using EvleLia.Client;
using EvleLia.Diagnostics;
using EvleLia.Modes;
using EvleLia.Ui;

namespace EvleLia;

internal static class Program
{
    /// <summary>
    /// `--bench [saniye] [çıkış] [adaptör]` ölçüm aracını çalıştırır; yoksa ana pencere açılır.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--bench")
        {
            int Arg(int i, int fallback) => args.Length > i && int.TryParse(args[i], out var v) ? v : fallback;
            return CaptureBench.Run(Arg(1, 10), Arg(2, 0), Arg(3, 0));
        }

        var cfg = ClientConfig.Load();
        // Genel IP arka planda öğrenilir; giriş mesajı o an ne biliniyorsa onu yollar.
        PublicIpResolver.Start();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.ThreadException += (_, e) => Log.Error("Beklenmeyen arayüz hatası", e.Exception);
        using var app = new AppController(cfg);
        Application.Run(new MainWindow(cfg, app));
        return 0;
    }
}
