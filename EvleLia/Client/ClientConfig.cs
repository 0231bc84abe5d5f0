/*
 * Persists client settings as indented JSON in a per-user application-data folder. Stored values
 * are the relay URL and server key, a machine fingerprint, up to 30 recent connections with
 * aliases, and an optional remembered login whose password is encrypted with Windows DPAPI for the
 * current user. Load returns a fresh config with a computed fingerprint when the file is missing
 * or unreadable, and fills in a missing fingerprint. Each mutating method saves immediately, and
 * I/O errors are swallowed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace EvleLia.Client;

/// <summary>
/// Son bağlantılar listesindeki bir kayıt.
/// </summary>
public sealed class RecentConnection
{
    public string Id { get; set; } = "";
    public string Alias { get; set; } = "";
    /// <summary>
    /// Unix seconds in UTC; converted to local time only for display.
    /// </summary>
    public long LastUnix { get; set; }

    /// <summary>
    /// Buckets by elapsed time. For 90 minutes ago, TotalMinutes is 90 and passes the first two
    /// checks; TotalHours is 1.5, giving "1 saat önce". Seven days or more shows the local date and
    /// time.
    /// </summary>
    public string LastText()
    {
        var last = DateTimeOffset.FromUnixTimeSeconds(LastUnix).ToLocalTime();
        var d = DateTimeOffset.Now - last;
        if (d.TotalMinutes < 1) return "az önce";
        if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes} dk önce";
        if (d.TotalHours < 24) return $"{(int)d.TotalHours} saat önce";
        if (d.TotalDays < 7) return $"{(int)d.TotalDays} gün önce";
        return last.ToString("dd.MM.yyyy HH:mm");
    }
}

/// <summary>
/// Son bağlantılar + 'Hatırla' ile korunan son kullanıcı/parola (DPAPI).
/// </summary>
public sealed class ClientConfig
{
    /// <summary>Kimlik bilgilerinin ilk kaydedildiği Unix zamanı.</summary>
    public long CredentialsSavedUnix { get; set; }

    /// <summary>
    /// Kimlik bilgilerinin son kaydedildiği Unix zamanı.
    /// </summary>
    public long LastLoginUnix { get; set; }

    /// <summary>
    /// Moves the ID to the front: its old alias is read before removal, every entry with that ID is
    /// removed, and a new entry stamped now goes in at index 0. The list is then cut to 30,
    /// dropping the oldest entries at the end.
    /// </summary>
    public void AddRecent(string id)
    {
        // Takma adı koru: aynı ID yeniden eklenince ad kaybolmasın
        var alias = Recents.FirstOrDefault(r => r.Id == id)?.Alias ?? "";
        Recents.RemoveAll(r => r.Id == id);
        Recents.Insert(0, new RecentConnection
        {
            Id = id,
            Alias = alias,
            LastUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        });
        if (Recents.Count > 30)
        {
            Recents.RemoveRange(30, Recents.Count - 30);
        }

        Save();
    }

    public void RemoveRecent(string id)
    {
        // Saves only when something was actually removed.
        if (Recents.RemoveAll(r => r.Id == id) > 0)
        {
            Save();
        }
    }

    /// <summary>Listede değilse boş (önizleme).</summary>
    public string GetAlias(string id) => Recents.FirstOrDefault(r => r.Id == id)?.Alias ?? "";

    /// <summary>Kayıt yoksa oluşturur.</summary>
    public void SetAlias(string id, string alias)
    {
        // An existing entry keeps its position and time, and only its alias changes. A new one is
        // stamped now and placed at the front.
        var item = Recents.FirstOrDefault(x => x.Id == id);
        if (item is null)
        {
            item = new RecentConnection { Id = id, LastUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            Recents.Insert(0, item);
        }

        item.Alias = alias.Trim();
        Save();
    }

    /// <summary>
    /// Any failure, such as a DPAPI or disk error, is swallowed, and the login is simply not
    /// remembered.
    /// </summary>
    public void SaveCredentials(string username, string password)
    {
        try
        {
            var plain = Encoding.UTF8.GetBytes(password);
            var protectedBlob = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Yalnız ilk kayıtta veya farklı bir hesapta ilk kayıt zamanı yenilenir.
            if (CredentialsSavedUnix == 0 || !string.Equals(SavedUsername, username, StringComparison.Ordinal))
            {
                CredentialsSavedUnix = now;
            }

            // LastLoginUnix moves on every save, while CredentialsSavedUnix keeps the first save
            // for the same username.
            LastLoginUnix = now;
            SavedUsername = username;
            SavedPasswordProtected = Convert.ToBase64String(protectedBlob);
            Save();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns false with an empty password when nothing is stored or decryption fails, such as
    /// under another Windows user. The username is still filled from the config in that case.
    /// </summary>
    public bool TryGetSavedCredentials(out string username, out string password)
    {
        username = SavedUsername;
        password = "";
        if (string.IsNullOrEmpty(SavedUsername) || string.IsNullOrEmpty(SavedPasswordProtected))
        {
            return false;
        }

        try
        {
            // Unprotect needs the same Entropy bytes and the same Windows user as SaveCredentials.
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(SavedPasswordProtected), Entropy, DataProtectionScope.CurrentUser);
            password = Encoding.UTF8.GetString(plain);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void ClearCredentials()
    {
        SavedUsername = "";
        SavedPasswordProtected = "";
        // Zeroing this makes the next SaveCredentials record a new first-save time.
        CredentialsSavedUnix = 0;
        LastLoginUnix = 0;
        Save();
    }

    private static string ConfigDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvleLia");

    private static string ConfigPath => Path.Combine(ConfigDir, "config.json");

    public static ClientConfig Load()
    {
        try
        {
            // A missing file, unparsable JSON or a null result falls through to a new config,
            // which overwrites the file.
            var path = ConfigPath;
            if (File.Exists(path))
            {
                var cfg = JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(path));
                if (cfg is not null)
                {
                    if (string.IsNullOrEmpty(cfg.Fingerprint))
                    {
                        // Computed once and stored, so later loads keep the same value even when
                        // the computation used a random GUID.
                        cfg.Fingerprint = ComputeFingerprint();
                        cfg.Save();
                    }

                    return cfg;
                }
            }
        }
        catch
        {
        }

        var fresh = new ClientConfig { Fingerprint = ComputeFingerprint() };
        fresh.Save();
        return fresh;
    }

    /// <summary>
    /// Creates the folder on demand; errors are swallowed, so callers never see I/O failures.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }
    }

    // Fingerprint: Windows MachineGuid + bilgisayar adının SHA-256 özeti (ilk 32 hex karakter).
    private static string ComputeFingerprint()
    {
        string raw;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // If MachineGuid is missing, a random GUID is used instead; on a registry error, the
            // raw text is a random GUID alone.
            raw = (key?.GetValue("MachineGuid") as string ?? Guid.NewGuid().ToString())
                  + "|" + Environment.MachineName;
        }
        catch
        {
            raw = Guid.NewGuid().ToString();
        }

        var bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // SHA-256 yields 32 bytes, or 64 hex characters; only the first 32 are kept, in lower
        // case.
        return Convert.ToHexString(bytes).Substring(0, 32).ToLowerInvariant();
    }

    /// <summary>
    /// Defaults apply when the JSON lacks these properties.
    /// </summary>
    public string ServerWsUrl { get; set; } = "wss://relay.example:1453/evlelia/ws";
    public string ServerPublicKeyBase64 { get; set; } = "eg1zBt/GFPlR47MzwK60GY63+5uSJU3D/pKPrtljc2g=";
    /// <summary>
    /// Empty until Load fills it; AppController sends it with register and login.
    /// </summary>
    public string Fingerprint { get; set; } = "";
    public string SavedUsername { get; set; } = "";
    public string SavedPasswordProtected { get; set; } = "";
    public List<RecentConnection> Recents { get; set; } = [];

    /// <summary>
    /// Extra DPAPI entropy shared by SaveCredentials and TryGetSavedCredentials; changing it makes
    /// stored passwords unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EvleLia-v1-cred");
}
