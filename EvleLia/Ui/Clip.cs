/*
 * Copies only the digit characters of a text to the clipboard and reports whether that worked.
 */
namespace EvleLia.Ui;

/// <summary>Pano yardımcıları.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class Clip
{
    /// <summary>Metnin yalnız rakamlarını panoya koyar ("123 456 789" → "123456789"); olmazsa false.</summary>
    public static bool Digits(string text)
    {
        // Input with no digits returns false without touching the clipboard.
        string digits = new(text.Where(char.IsDigit).ToArray());
        if (digits.Length == 0) return false;
        try
        {
            Clipboard.SetText(digits);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
