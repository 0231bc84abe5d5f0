namespace EvleLia.Ui;

/// <summary>
/// Kabuk navigasyonunda kullanilan sayfa kimlikleri.
/// </summary>
public static class ShellPages
{
    /// <summary>
    /// These strings act as page keys; changing one breaks navigation that uses the old value.
    /// </summary>
    public const string Home = "home";
    public const string Computers = "computers";
    public const string Settings = "settings";
}
