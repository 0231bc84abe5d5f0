using EvleLia.Client;
using EvleLia.Modes;
using EvleLia.Ui;
using Xunit;

namespace EvleLia.Tests;

/// <summary>Yapılandırma dosyası, ana sayfanın ID denetimi ve ölçüm aracı.</summary>
[Collection("client")]
public sealed class ClientTests
{
    private static string ConfigPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvleLia", "config.json");

    [Fact]
    public void RecentsKeepNewestFirstUpToThirtyWithAliasesAndRemoval()
    {
        var cfg = new ClientConfig();
        for (int i = 0; i < 31; i++) cfg.AddRecent((100000000 + i).ToString());
        Assert.Equal(30, cfg.Recents.Count);
        Assert.Equal("100000030", cfg.Recents[0].Id);
        Assert.Equal("100000001", cfg.Recents[29].Id);

        cfg.SetAlias("100000010", "  Muhasebe ");
        cfg.AddRecent("100000010");
        cfg.RemoveRecent("100000020");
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
        new ClientConfig().SaveCredentials("ayse", "gizli şifre 42");
        Assert.DoesNotContain("gizli", File.ReadAllText(ConfigPath));
        var loaded = ClientConfig.Load();
        Assert.True(loaded.TryGetSavedCredentials(out var user, out var pass));
        Assert.Equal(("ayse", "gizli şifre 42"), (user, pass));

        // Çözülemeyen parola: kullanıcı adı yine verilir, giriş bilgisi yok sayılır.
        loaded.SavedPasswordProtected = Convert.ToBase64String(new byte[64]);
        Assert.False(loaded.TryGetSavedCredentials(out user, out pass));
        Assert.Equal(("ayse", ""), (user, pass));

        loaded.ClearCredentials();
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

        input.Text = "012 345 678";
        button.PerformClick();
        Assert.Equal("Cihaz bulunamadı.", message.Text);
        input.Text = "123 456-789";
        button.PerformClick();
        Assert.Equal("", message.Text);
        Assert.Equal(new[] { "123456789" }, asked);
    }

    private static IEnumerable<Control> Descendants(Control control)
        => control.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));

    [Fact]
    public void CaptureBenchMeasuresTheStandInDisplay()
    {
        // Bölüm B değişen bir kare bekler: küçük bir pencere rengini durmadan değiştirir.
        var (shown, stop) = (new ManualResetEventSlim(), new ManualResetEventSlim());
        var painter = new Thread(() =>
        {
            using var form = new Form
            {
                FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
                Bounds = new Rectangle(600, 500, 120, 90), ShowInTaskbar = false,
            };
            form.Shown += (_, _) => shown.Set();
            using var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                form.BackColor = form.BackColor == Color.Red ? Color.Blue : Color.Red;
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
            stop.Set();
            painter.Join(10_000);
        }
    }
}
