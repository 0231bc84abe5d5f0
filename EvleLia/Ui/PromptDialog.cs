namespace EvleLia.Ui;

// Tek alanlı modal: ConfirmDialog'un başlığı, çerçevesi ve düğmeleriyle bir metin sorar.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class PromptDialog : Form
{
    private readonly string _title;
    private readonly ModernInput _input;

    private PromptDialog(string title, string message, string initial, string placeholder, string ok)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Card;
        ForeColor = Theme.Text;
        Font = Theme.FontBody;
        ClientSize = new Size(ModalStyle.Width, 290);
        DoubleBuffered = true;
        _title = title;
        // If the icon cannot be created, the default icon stays and the dialog still opens.
        try { Icon = Logo.CreateIcon(64); } catch { }

        var text = new Label
        {
            Text = message, Font = Theme.FontBody, ForeColor = Theme.TextDim, AutoSize = false,
            Location = new Point(ModalStyle.Inset, 80), Size = new Size(356, 62), BackColor = Color.Transparent,
        };
        _input = new ModernInput(placeholder)
        {
            Text = initial, Bounds = new Rectangle(ModalStyle.Inset, 150, 356, 46),
        };

        var cancel = Theme.GhostButton("Vazgeç");
        cancel.DialogResult = DialogResult.Cancel;
        var accept = Theme.PrimaryButton(ok);
        accept.DialogResult = DialogResult.OK;
        ModalStyle.LayoutActions(this, cancel, accept);

        Controls.AddRange(new Control[] { text, _input, cancel, accept });
        // Enter presses the accept button and Esc the cancel button; each closes the dialog with
        // its own DialogResult.
        AcceptButton = accept;
        CancelButton = cancel;
        // Focus starts in the text box with the initial text selected, so typing replaces that
        // text.
        ActiveControl = _input.Inner;
        _input.Inner.SelectAll();
    }

    protected override CreateParams CreateParams => ModalStyle.Shadowed(base.CreateParams);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ModalStyle.RoundCorners(this);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        ModalStyle.PaintHeader(this, e, _title);
        ModalStyle.PaintFrame(this, e);
    }

    /// <summary>Yazılan metni verir (boş olabilir); vazgeçilirse null.</summary>
    public static string? Ask(IWin32Window? owner, string title, string message, string initial,
                              string placeholder = "", string ok = "Tamam")
    {
        using var dialog = new PromptDialog(title, message, initial, placeholder, ok);
        // Text is read after the dialog closes but before the using disposes it. An empty string
        // means OK with nothing typed, while null means cancelled.
        return ModalStyle.Run(dialog, owner) == DialogResult.OK ? dialog._input.Text : null;
    }
}
