namespace EvleLia.Ui;

/// <summary>
/// Modal diyalog açıkken arkadaki pencereyi örten karartma. Saydam pencere her yerde (örneğin
/// birleştiricisi olmayan X sunucusunda) çalışmadığından, pencerenin o anki görüntüsü alınıp
/// koyulaştırılarak üstüne serilir.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class Scrim : Form
{
    private Scrim(Form parent)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        BackColor = Color.FromArgb(60, 66, 80);
        // Yalnız pencerenin iç alanı örtülür; çerçevenin ölçüsü her ortamda doğru bilinmez.
        Bounds = parent.RectangleToScreen(parent.ClientRectangle);
        try
        {
            var shot = new Bitmap(Width, Height);
            using var g = Graphics.FromImage(shot);
            g.CopyFromScreen(Location, Point.Empty, Size);
            using var dim = new SolidBrush(Color.FromArgb(125, 16, 22, 36));
            g.FillRectangle(dim, 0, 0, Width, Height);
            BackgroundImage = shot;
        }
        catch { Opacity = 0.45; }
    }

    /// <summary>Açık bir pencerenin üstünde karartmayı gösterir; pencere yoksa ya da simge durumundaysa null.</summary>
    public static Scrim? Over(Form? parent)
    {
        if (parent is not { Visible: true } || parent.WindowState == FormWindowState.Minimized) return null;
        var scrim = new Scrim(parent);
        scrim.Show(parent);
        return scrim;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) BackgroundImage?.Dispose();
        base.Dispose(disposing);
    }
}
