/*
 * Checks the client's own pieces without a relay. ClientConfig keeps recent IDs, aliases and
 * protected credentials, and each test reloads them with Load to prove they reached config.json.
 * HomePage and ComputersPage are built in memory and driven through child controls found by a
 * recursive walk. CaptureBench runs against a small window painted on its own thread. The "client"
 * collection makes these tests run one at a time over the same config file and display.
 */
using System.Reflection;
using EvleLia.Client;
using EvleLia.Modes;
using EvleLia.Ui;
using Xunit;

namespace EvleLia.Tests;

/// <summary>Yapılandırma dosyası, ana sayfanın ID denetimi, kayıtlı bilgisayarlar sayfası ve ölçüm aracı.</summary>
[Collection("client")]
public sealed class ClientTests
{
    /// <summary>
    /// ApplicationData follows XDG_CONFIG_HOME, which TestFolders points at a temporary folder, so
    /// this is a throwaway file rather than the user's.
    /// </summary>
    private static string ConfigPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvleLia", "config.json");

    [Fact]
    public void RecentsKeepNewestFirstUpToThirtyWithAliasesAndRemoval()
    {
        var cfg = new ClientConfig();
        // IDs 100000000 to 100000030 are added in turn. With a cap of 30 and newest first,
        // 100000030 sits at index 0 and 100000001 at index 29, while 100000000 has been dropped.
        for (int i = 0; i < 31; i++) cfg.AddRecent((100000000 + i).ToString());
        Assert.Equal(30, cfg.Recents.Count);
        Assert.Equal("100000030", cfg.Recents[0].Id);
        Assert.Equal("100000001", cfg.Recents[29].Id);

        // The alias is stored trimmed. Re-adding a listed ID moves it to the front without growing
        // the list, so one removal leaves 29.
        cfg.SetAlias("100000010", "  Muhasebe ");
        cfg.AddRecent("100000010");
        cfg.RemoveRecent("100000020");
        // A fresh Load reads the file, so matching order, alias and removal show that each call
        // saved on its own.
        var loaded = ClientConfig.Load();
        Assert.Equal(cfg.Recents.Select(r => r.Id), loaded.Recents.Select(r => r.Id));
        Assert.Equal("100000010", loaded.Recents[0].Id);
        Assert.Equal("Muhasebe", loaded.GetAlias("100000010"));
        Assert.Equal(29, loaded.Recents.Count);
        Assert.DoesNotContain(loaded.Recents, r => r.Id == "100000020");
    }

    [Fact]
    public void SavedCredentialsRoundTripProtectedAndCanBeCleared()
    {
        // The password must reach the file only in protected form, yet Load must give it back
        // unchanged.
        new ClientConfig().SaveCredentials("ayse", "gizli şifre 42");
        Assert.DoesNotContain("gizli", File.ReadAllText(ConfigPath));
        var loaded = ClientConfig.Load();
        Assert.True(loaded.TryGetSavedCredentials(out var user, out var pass));
        Assert.Equal(("ayse", "gizli şifre 42"), (user, pass));

        // Çözülemeyen parola: kullanıcı adı yine verilir, giriş bilgisi yok sayılır.
        loaded.SavedPasswordProtected = Convert.ToBase64String(new byte[64]);
        // An unreadable protected password makes the call return false, but it still hands back
        // the user name with an empty password.
        Assert.False(loaded.TryGetSavedCredentials(out user, out pass));
        Assert.Equal(("ayse", ""), (user, pass));

        loaded.ClearCredentials();
        // ClearCredentials is persisted as well: after a reload there is neither a password nor a
        // user name.
        Assert.False(ClientConfig.Load().TryGetSavedCredentials(out user, out _));
        Assert.Equal("", user);
    }

    [Fact]
    public void HomePageConnectsOnlyToAValidId()
    {
        using var page = new HomePage(new ClientConfig(), new PresenceState());
        var input = Descendants(page).OfType<ModernInput>().Single();
        var button = input.Parent!.Controls.OfType<AppButton>().Single(b => b.Text == "Bağlan");
        var message = input.Parent.Controls.OfType<Label>().Single();
        var asked = new List<string>();
        page.ConnectRequested += asked.Add;

        // A leading zero makes the ID invalid, so nothing is requested and the not-found message
        // shows.
        input.Text = "012 345 678";
        button.PerformClick();
        Assert.Equal("Cihaz bulunamadı.", message.Text);
        // The page reduces this entry to 123456789, clears the message and raises ConnectRequested
        // exactly once with the bare digits.
        input.Text = "123 456-789";
        button.PerformClick();
        Assert.Equal("", message.Text);
        Assert.Equal(new[] { "123456789" }, asked);
    }

    [Fact]
    public void HomePageLaysOutTheRecentsBesideTheGridWhileItsFormIsHidden()
    {
        // Sunucuya bağlanamayan açılışta sayfa, penceresi görünmeden yerleşir; sonra ID gelmez.
        using var form = new Form();
        // The form is never shown, so layout must follow from the Size change alone. Both the
        // recents list and its link must end up inside the card's Face rectangle.
        var page = new HomePage(new ClientConfig(), new PresenceState());
        form.Controls.Add(page);
        page.Size = new Size(1400, 900);
        var recents = Descendants(page).OfType<RecentsMini>().Single();
        var card = (CardPanel)recents.Parent!;
        var link = card.Controls.OfType<LinkLabel>().Single();
        Assert.True(card.Face.Contains(recents.Bounds) && card.Face.Contains(link.Bounds), $"{card.Face}: {recents.Bounds}, {link.Bounds}");
    }

    [Fact]
    public void ComputersPageSearchesByAliasOrIdAndPagesTheList()
    {
        var cfg = new ClientConfig();
        // Twenty-three recents at ten per page give three pages, 1–10, 11–20 and 21–23, newest
        // first.
        for (int i = 0; i < 23; i++) cfg.AddRecent((100000000 + i).ToString());
        cfg.SetAlias("100000005", "Muhasebe");
        using var page = new ComputersPage(cfg, new PresenceState()) { Size = new Size(1000, 700) };
        var controls = Descendants(page).ToList();
        var search = controls.OfType<ModernInput>().Single();
        var list = controls.OfType<ListBox>().Single();
        // Sorted left to right, arrows[0] pages back and arrows[1] pages forward.
        var arrows = controls.OfType<IconButton>().OrderBy(b => b.Left).ToArray();
        var summary = controls.OfType<Label>().Single(l => l.Text.EndsWith("gösteriliyor"));
        var counter = controls.OfType<Label>().Single(l => l.Text == "1 / 3");
        // Joins the summary, the page counter and the last two digits of each listed ID, so one
        // assertion checks all three.
        string Shown() => $"{summary.Text} | {counter.Text} | {string.Join(",", list.Items.Cast<string>().Select(id => id[^2..]))}";
        // IconButton'ın tıklaması farenin bırakılmasından gelir; aynı olay burada doğrudan yükseltilir.
        void Press(Control button) => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(button, new object[] { EventArgs.Empty });

        Assert.Equal("Toplam 23 kayıt · 1–10 gösteriliyor | 1 / 3 | 22,21,20,19,18,17,16,15,14,13", Shown());
        Press(arrows[1]);
        Press(arrows[1]);
        Assert.Equal("Toplam 23 kayıt · 21–23 gösteriliyor | 3 / 3 | 02,01,00", Shown());
        Assert.False(arrows[1].Enabled);
        Press(arrows[0]);
        Assert.Equal("Toplam 23 kayıt · 11–20 gösteriliyor | 2 / 3 | 12,11,10,09,08,07,06,05,04,03", Shown());

        // The alias matches regardless of case, and the list returns to page 1.
        search.Text = "muhasebe";
        Assert.Equal("1 sonuç (23 kayıt içinde) · 1–1 gösteriliyor | 1 / 1 | 05", Shown());
        // With the space ignored, 00002 occurs in 100000020, 100000021, 100000022 and 100000002,
        // hence four results.
        search.Text = "000 02";
        Assert.Equal("4 sonuç (23 kayıt içinde) · 1–4 gösteriliyor | 1 / 1 | 22,21,20,02", Shown());
    }

    /// <summary>
    /// Depth-first pre-order: each child comes before its own descendants.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control control)
        => control.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));

    [Fact]
    public void CaptureBenchMeasuresTheStandInDisplay()
    {
        // Bölüm B değişen bir kare bekler: küçük bir pencere her adımda yeni bir renge geçer (iki renk
        // arasında gidip gelse, iki adımda bir yoklayan yakalama hep aynı rengi görebilirdi).
        var (shown, stop) = (new ManualResetEventSlim(), new ManualResetEventSlim());
        // The window gets its own thread and message loop, so it keeps repainting while the test
        // thread is busy inside CaptureBench.Run.
        var painter = new Thread(() =>
        {
            using var form = new Form
            {
                FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
                Bounds = new Rectangle(600, 500, 120, 90), ShowInTaskbar = false,
            };
            form.Shown += (_, _) => shown.Set();
            using var timer = new System.Windows.Forms.Timer { Interval = 50 };
            int step = 0;
            timer.Tick += (_, _) =>
            {
                // Red rises by one every 50 ms and wraps after 256 steps, so successive captures
                // see different colours.
                form.BackColor = Color.FromArgb(++step % 256, 0, 128);
                // Closing from the timer ends Application.Run, which lets the Join in finally
                // return.
                if (stop.IsSet) form.Close();
            };
            timer.Start();
            Application.Run(form);
        });
        painter.Start();
        try
        {
            Assert.True(shown.Wait(30_000), "Pencere açılmadı.");
            Assert.Equal(0, CaptureBench.Run(1, 0, 0));
        }
        finally
        {
            // This is set even when an assertion failed, so the painter thread ends; Join waits at
            // most 10 s.
            stop.Set();
            painter.Join(10_000);
        }
    }
}
