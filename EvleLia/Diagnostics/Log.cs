namespace EvleLia.Diagnostics;

/// <summary>
/// Basit günlük: her çağrı tek satır (zaman + düzey), Error ise ardından istisnayı yığın izleriyle,
/// konsola ve config.json'ın yanındaki evlelia.log dosyasına. İş parçacığı güvenli; dosyaya
/// yazılamazsa sessizce geçilir.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvleLia", "evlelia.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception ex) => Write("ERROR", message + ": " + ex);

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        lock (Gate)
        {
            Console.WriteLine(line);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, line + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
