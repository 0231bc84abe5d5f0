using System.Net;
using EvleLia.Diagnostics;

namespace EvleLia.Client;

/// <summary>
/// Bu makinenin genel IP adresi: açılışta bir kez arka planda sorulur; giriş mesajına eklenir.
/// Öğrenilemezse null kalır ve giriş onsuz yapılır.
/// </summary>
public static class PublicIpResolver
{
    private const string DefaultUrl = "https://api.ipify.org";

    public static string? Cached { get; private set; }

    /// <summary>Tek bir arka plan sorgusu başlatır (EVLELIA_PUBLIC_IP_URL ile değiştirilebilir).</summary>
    public static void Start() => Task.Run(() =>
    {
        try
        {
            // Timeout applies to the synchronous calls only, so the request blocks this pool thread.
            var request = WebRequest.CreateHttp(Environment.GetEnvironmentVariable("EVLELIA_PUBLIC_IP_URL") ?? DefaultUrl);
            request.Timeout = request.ReadWriteTimeout = 5000;
            using var response = request.GetResponse();
            using var reader = new StreamReader(response.GetResponseStream()!);
            var text = reader.ReadToEnd().Trim();
            if (IPAddress.TryParse(text, out _))
            {
                Cached = text;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Genel IP adresi öğrenilemedi: " + ex.Message);
        }
    });
}
