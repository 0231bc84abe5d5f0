namespace EvleLia.Ui;

/// <summary>
/// Bilinen bilgisayarların çevrimiçi durumu. Bir ID sorulup yanıtta çevrimiçi listesinde yoksa
/// çevrimdışıdır; hiç sorulmamışsa bilinmiyor sayılır.
/// </summary>
public sealed class PresenceState
{
    private readonly HashSet<string> _online = new(), _offline = new();

    public bool IsOnline(string id) => _online.Contains(id);

    public bool IsKnownOffline(string id) => _offline.Contains(id);

    public bool IsUnknown(string id) => !_online.Contains(id) && !_offline.Contains(id);

    /// <summary>Bir durum sorgusunun yanıtını işler: sorulan ID'lerden çevrimiçi listesinde olmayanlar çevrimdışı.</summary>
    public void Apply(string[] askedIds, string[] onlineIds)
    {
        foreach (string id in askedIds)
        {
            _online.Remove(id);
            _offline.Add(id);
        }
        foreach (string id in onlineIds)
        {
            _offline.Remove(id);
            _online.Add(id);
        }
    }
}
