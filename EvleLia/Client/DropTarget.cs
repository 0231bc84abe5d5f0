namespace EvleLia.Client;

/// <summary>Gelen dosyaların kaydedileceği klasör (ADR-0010 bırakma noktası).</summary>
public static class DropTarget
{
    /// <summary>Kullanıcının İndirilenler klasörü (~/Downloads); yoksa oluşturulur.</summary>
    public static string DefaultFolder
        => Ensure(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));

    /// <summary>Nokta ekranlardan birinin üzerindeyse masaüstü klasörü, değilse DefaultFolder.</summary>
    public static string ResolveFolder(int px, int py)
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        return desktop.Length > 0 && Screen.AllScreens.Any(s => s.Bounds.Contains(px, py))
            ? Ensure(desktop)
            : DefaultFolder;
    }

    private static string Ensure(string dir)
    {
        Directory.CreateDirectory(dir);
        return dir;
    }
}
