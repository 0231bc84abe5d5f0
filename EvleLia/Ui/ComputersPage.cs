using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EvleLia.Client;
using EvleLia.Protocol;

namespace EvleLia.Ui;

/// <summary>
/// Recent connections as flat, borderless rows: hairline separators and hover
/// fills like a Settings list, never control-framed boxes. The name column
/// carries the friendly device name itself (a real "Name" field, not a label
/// burned into an input); the device ID sits faint beside it. Connect / edit /
/// delete are glyphs on the row — hover brings them forward, so the eye sees
/// content first and controls second.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ComputersPage : Panel
{
    private readonly ClientConfig _cfg;
    private readonly ModernInput _search;
    private readonly ListBox _list;
    private readonly Label _empty;
    private readonly Label _message;
    private readonly BackLink _back = new("Ana sayfa");

    private readonly Label _summary;
    private readonly Label _pageLabel;
    private readonly AppButton _sizeBtn;
    private readonly IconButton _prev, _next;
    private readonly CardPanel _card = new();

    /// <summary>
    /// Both lists are replaced wholesale by Fill; _page is the slice shown in _list, so a list
    /// index maps to _page at that same index, never to _filtered.
    /// </summary>
    private List<RecentConnection> _filtered = new();
    private List<RecentConnection> _page = new();
    private static readonly int[] PageSizes = { 10, 25, 50, 100 };
    private int _pageSize = 10;
    /// <summary>
    /// Zero-based, and kept in 0..LastPage by Fill, which clamps it after every refilter or
    /// removal.
    /// </summary>
    private int _pageIndex;

    public PresenceState Presence { get; }

    /// <summary>A known-offline row is not worth dialling — say so upfront.</summary>
    public bool IsKnownOffline(string id) => Presence.IsKnownOffline(id);

    public event Action<string>? ConnectRequested;
    public event Action? BackRequested;
    public event Action<string, string>? AliasChanged;

    private static string Display(RecentConnection r) =>
        string.IsNullOrWhiteSpace(r.Alias) ? DeviceId.Format(r.Id) : r.Alias;

    // --- hover feedback ----------------------------------------------------
    // The flat list gives no affordance at all until a row is under the cursor.
    // Highlight the row and surface its action glyphs then; repaint on leave.
    private int _hoverRow = -1;
    /// <summary>
    /// Together with _hoverRow this decides which glyph gets the white chip; both are reset through
    /// SetHover only, so the invalidation stays in step.
    /// </summary>
    private RowIcon _hoverIcon = RowIcon.None;
    private enum RowIcon { None, Connect, Edit, Delete }

    public ComputersPage(ClientConfig cfg, PresenceState presence)
    {
        _cfg = cfg;
        Presence = presence;
        BackColor = Theme.Bg;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

        _back.Click += (_, _) => BackRequested?.Invoke();

        _search = new ModernInput("Ada veya ID'ye göre ara");
        // A new query restarts at the first page, since the old index may point past the end of
        // the narrower result.
        _search.Inner.TextChanged += (_, _) => { _pageIndex = 0; Fill(); };

        _list = new ListBox
        {
            BorderStyle = BorderStyle.None,
            // Fixed-height owner draw: every row is RowH tall.
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = RowH,
            BackColor = Theme.Card,
            ForeColor = Theme.Text,
            IntegralHeight = false,
        };
        _list.DrawItem += DrawRow;
        _list.DoubleClick += (_, _) => ConnectSelected();
        _list.KeyDown += OnKey;
        // Per-row hover highlight + hoverable action glyphs. The flat list
        // gives no affordance at rest, so make the row the unit of interaction.
        _list.MouseMove += OnMove;
        _list.MouseLeave += (_, _) => SetHover(-1, RowIcon.None);
        _list.MouseDown += OnDown;

        _empty = new Label
        {
            Text = "",
            Font = Theme.FontBody,
            ForeColor = Theme.TextFaint,
            AutoSize = false,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleCenter,
            Visible = false,
        };

        _message = new Label
        {
            Text = "",
            Font = Theme.FontSecondary,
            ForeColor = Theme.TextDim,
            AutoSize = false,
            BackColor = Color.Transparent,
        };

        _summary = new Label
        {
            Text = "",
            Font = Theme.FontSecondary,
            ForeColor = Theme.TextDim,
            AutoSize = false,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft,
        };

        _pageLabel = new Label
        {
            Text = "",
            Font = Theme.FontBodyStrong,
            ForeColor = Theme.Text,
            AutoSize = false,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleCenter,
        };

        // "Sayfada 10" — page size, not a misleading "25 items" selector.
        _sizeBtn = Theme.GhostButton($"Sayfada {_pageSize}");
        _sizeBtn.Click += (_, _) => ShowSizeMenu();

        _prev = new IconButton(Glyph.Kind.Back, Theme.TextDim, Theme.Accent, Theme.Card, 1.8f);
        // The guards repeat what the button's Enabled state says, so a stray click at either end
        // is a no-op rather than an out-of-range page.
        _prev.Click += (_, _) => { if (_pageIndex > 0) { _pageIndex--; Fill(); } };

        _next = new IconButton(Glyph.Kind.Forward, Theme.TextDim, Theme.Accent, Theme.Card, 1.8f);
        _next.Click += (_, _) => { if (_pageIndex < LastPage) { _pageIndex++; Fill(); } };

        _card.Controls.AddRange(new Control[] { _search, _list, _empty, _message, _summary, _pageLabel, _sizeBtn, _prev, _next });
        // The glyph header belongs to the card, painted with it.
        _card.Paint += PaintCard;

        Controls.Add(_back);
        Controls.Add(_card);
        Fill();
    }

    /// <summary>
    /// Integer division of Count - 1 gives the zero-based last page: 33 rows at 10 per page gives
    /// 32 / 10 = 3, so four pages. With no rows Count - 1 is -1, which divides to 0, so an empty
    /// list still has page 0.
    /// </summary>
    private int LastPage => Math.Max(0, (_filtered.Count - 1) / _pageSize);

    /// <summary>Re-read the recents so a removal done elsewhere shows up.</summary>
    public void Reload() => Fill();

    /// <summary>State about a row, not a transient message — so it stays until
    /// the next action replaces it instead of vanishing on a timer.</summary>
    public void ShowMessage(string text, bool error = false)
    {
        _message.Text = text;
        _message.ForeColor = error ? Theme.Danger : Theme.TextDim;
    }

    private void ShowSizeMenu()
    {
        var menu = new PopupMenu();
        foreach (int size in PageSizes)
        {
            menu.Add(Glyph.Kind.Book, $"Sayfada {size} satır", () =>
            {
                _pageSize = size;
                _pageIndex = 0;
                _sizeBtn.Text = $"Sayfada {_pageSize}";
                // Relayout runs before Fill so the list has its bounds before rows are added back.
                Relayout();
                Fill();
            });
        }
        menu.ShowAt(_sizeBtn.PointToScreen(new Point(0, _sizeBtn.Height + 4)), FindForm());
    }

    private void Fill()
    {
        string q = _search.Text.Trim();
        // Only the digits of the query are matched against the ID, so a grouped or spaced ID such
        // as "123 456" still finds the raw one. A query with no digits never matches on ID, only
        // on alias.
        string digits = new string(q.Where(char.IsDigit).ToArray());
        _filtered = _cfg.Recents
            .Where(r => q.Length == 0
                || (digits.Length > 0 && r.Id.Contains(digits))
                || r.Alias.Contains(q, StringComparison.CurrentCultureIgnoreCase))
            // Online peers first — the connectable ones lead, the dead ones
            // sink. Within each group keep most-recent first.
            .OrderByDescending(r => Presence.IsOnline(r.Id))
            .ThenByDescending(r => r.LastUnix)
            .ToList();

        // A removal, a refilter or a bigger page size can shrink the page count below the current
        // index; clamping keeps the last page in view instead of an empty one.
        if (_pageIndex > LastPage) _pageIndex = LastPage;

        _page = _filtered.Skip(_pageIndex * _pageSize).Take(_pageSize).ToList();
        _list.BeginUpdate();
        _list.Items.Clear();
        // Items hold only IDs as placeholders for owner-draw; DrawRow reads the real record from
        // _page.
        foreach (var r in _page) _list.Items.Add(r.Id);
        _list.EndUpdate();

        bool none = _filtered.Count == 0;
        _list.Visible = !none;
        _empty.Visible = none;
        _empty.Text = _cfg.Recents.Count == 0
            ? "Henüz kayıtlı bilgisayar yok.\nBir hedefe bağlandığınızda burada görünür."
            : "Aramaya uyan kayıt yok.";

        // "33 sonuç (815 kayıt içinde)" — names both numbers so a filtered
        // count cannot masquerade as the total.
        int from = none ? 0 : _pageIndex * _pageSize + 1;
        int to = Math.Min(_filtered.Count, (_pageIndex + 1) * _pageSize);
        _summary.Text = _cfg.Recents.Count == _filtered.Count
            ? $"Toplam {_filtered.Count} kayıt · {from}–{to} gösteriliyor"
            : $"{_filtered.Count} sonuç ({_cfg.Recents.Count} kayıt içinde) · {from}–{to} gösteriliyor";
        _pageLabel.Text = $"{_pageIndex + 1} / {LastPage + 1}";
        _prev.Enabled = _pageIndex > 0;
        _next.Enabled = _pageIndex < LastPage;
        // The pager only appears when the results overflow one page; at exactly _pageSize rows it
        // stays hidden.
        bool multi = _filtered.Count > _pageSize;
        _next.Visible = _pageLabel.Visible = _prev.Visible = multi;
        Invalidate(true);
    }

    private void ConnectSelected()
    {
        // The index can outlive a refill, so it is checked against _page before indexing.
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _page.Count) return;

        var row = _page[_list.SelectedIndex];
        // A peer known offline is not worth dialling — it would only burn the
        // short timeout. Say so upfront instead.
        if (IsKnownOffline(row.Id))
        {
            ShowMessage(Display(row) + " çevrimdışı — bağlantı denenmedi.", error: true);
            return;
        }

        // A successful dial attempt clears any earlier offline notice.
        ShowMessage("");
        ConnectRequested?.Invoke(row.Id);
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _page.Count) return;
        // SuppressKeyPress stops the Enter from reaching the form's default button or beeping.
        if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; ConnectSelected(); return; }
        if (e.KeyCode == Keys.Delete) Remove(_page[_list.SelectedIndex]);
    }

    private void EditAlias(RecentConnection r)
    {
        // Cancel returns null; "" means "revert to the raw ID".
        string? entered = PromptDialog.Ask(
            FindForm(),
            "Takma ad",
            $"{DeviceId.Format(r.Id)} için listede görünecek ad. Boş bırakırsanız ID gösterilir.",
            _cfg.GetAlias(r.Id),
            placeholder: "Örn. Muhasebe — Ayşe Hanım",
            ok: "Kaydet");
        // Only Cancel aborts; an empty string still goes through and clears the alias.
        if (entered is null) return;

        _cfg.SetAlias(r.Id, entered);
        AliasChanged?.Invoke(r.Id, entered);
        // The alias may change the search match and the row's text, so the whole page is rebuilt.
        Fill();
    }

    private void Remove(RecentConnection r)
    {
        if (!ConfirmDialog.Ask(FindForm(), "Listeden kaldır",
                $"{Display(r)} listeden kaldırılsın mı?",
                yes: "Kaldır", no: "Vazgeç", danger: true)) return;

        _cfg.RemoveRecent(r.Id);
        Fill();
    }

    private const int Gut = 22, RowH = 48, HeadH = 38;
    // Action glyph boxes: 30px each with a 2px gap, in a 98px column.
    private const int IconSize = 30, IconGap = 2, IconsW = 98;

    /// <summary>
    /// Column split of a row: status | name | device ID | last connection |
    /// actions. The friendly-name column soaks up the slack in the middle of
    /// the row; the other columns keep fixed widths.
    /// </summary>
    private static (Rectangle Status, Rectangle Name, Rectangle Id, Rectangle Last, Rectangle Actions) Cols(Rectangle row)
    {
        const int StatusW = 116, NameMinW = 110, IdW = 148, LastW = 146;
        int x = row.X;
        var status = new Rectangle(x, row.Y, StatusW, row.Height); x += StatusW;
        // The name column takes what the fixed columns leave, but never less than 110px, so on a
        // narrow row the total can exceed the row width and the actions column overflows to the
        // right.
        int nameW = Math.Max(NameMinW, row.Width - StatusW - IdW - LastW - IconsW);
        var name = new Rectangle(x, row.Y, nameW, row.Height); x += nameW;
        var id = new Rectangle(x, row.Y, IdW, row.Height); x += IdW;
        var last = new Rectangle(x, row.Y, LastW, row.Height); x += LastW;
        var actions = new Rectangle(x, row.Y, IconsW, row.Height);
        return (status, name, id, last, actions);
    }

    /// <summary>The box of one action glyph inside the actions column.</summary>
    private static Rectangle IconRect(Rectangle acts, RowIcon which)
    {
        // Each glyph sits in its own slot, left-packed in the icon column —
        // three separate buttons, no overlap on a selected row.
        int slot = which switch { RowIcon.Connect => 0, RowIcon.Edit => 1, _ => 2 };
        // Slots start 4px in and step 32px (30px box plus 2px gap): Connect at +4, Edit at +36,
        // Delete at +68, ending at 98 within the 98px column. Vertically the box is centred in the
        // row.
        return new Rectangle(acts.X + 4 + slot * 32, acts.Y + (acts.Height - IconSize) / 2, IconSize, IconSize);
    }

    private void PaintCard(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);
        // Small page title — the panel, not a spacious hero.
        Glyph.Draw(g, Glyph.Kind.Book,
            new RectangleF(_card.Face.X + 26, _card.Face.Y + 28, 24, 24), Theme.Accent, 1.9f);
        TextRenderer.DrawText(g, "Kayıtlı Bilgisayarlar", Theme.FontTitle,
            new Rectangle(_card.Face.X + 60, _card.Face.Y + 24, _card.Face.Width - 86, 30), Theme.Text,
            TextFormatFlags.NoPrefix);

        // The header band sits in the HeadH strip that Relayout leaves above the list, so it
        // shares the list's left edge and width and its columns line up with the rows.
        var head = new Rectangle(_list.Left, _list.Top - HeadH, _list.Width, HeadH);
        var cols = Cols(head);
        // Column headers, indented past the glyphs they sit above.
        DrawHead(cols.Status, "DURUM", 14);
        DrawHead(cols.Name, "AD");
        DrawHead(cols.Id, "KİMLİK");
        DrawHead(cols.Last, "SON BAĞLANTI");
        DrawHead(cols.Actions, "İŞLEM", 6);

        using var sep = new Pen(Theme.Separator);
        g.DrawLine(sep, head.Left + 8, head.Bottom - 0.5f, head.Right - 8, head.Bottom - 0.5f);
        g.DrawLine(sep, head.Left + 8, _list.Bottom + 0.5f, head.Right - 8, _list.Bottom + 0.5f);

        void DrawHead(Rectangle r, string t, int padLeft = 0) =>
            TextRenderer.DrawText(g, t, Theme.FontCaption,
                new Rectangle(r.X + padLeft, r.Y, r.Width - padLeft, r.Height),
                Theme.TextFaint, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }

    private void DrawRow(object? sender, DrawItemEventArgs e)
    {
        // Owner draw can be asked for an index outside the current page during a refill; such
        // calls draw nothing.
        if (e.Index < 0 || e.Index >= _page.Count) return;

        var row = _page[e.Index];
        // Highlight the row under the cursor (or keyboard-selected) with
        // the same rounded fill as search rows, so hovering reads as a
        // real list affordance instead of dead text.
        bool selected = (e.State & DrawItemState.Selected) != 0;
        bool hot = _hoverRow == e.Index;
        bool offline = IsKnownOffline(row.Id);
        var g = e.Graphics;

        void Cell(Rectangle r, string text, Font font, Color color) =>
            TextRenderer.DrawText(g, text, font, r, color,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        Theme.Smooth(g);

        // Rounded highlight confined to the row. TextRenderer text renders
        // through GDI cleartype, which ignores SmoothingMode.AntiAlias.
        using (var bg = new SolidBrush(Theme.Card))
            g.FillRectangle(bg, e.Bounds);
        if (selected || hot)
        {
            using var rowFill = Theme.RoundedRect(new RectangleF(e.Bounds.X + 4, e.Bounds.Y + 3, e.Bounds.Width - 8, e.Bounds.Height - 6), 9);
            using var fill = new SolidBrush(selected ? Theme.Pressed : Theme.Hover);
            g.FillPath(fill, rowFill);
        }
        else if (e.Index > 0)
        {
            using var sep = new Pen(Theme.Separator);
            g.DrawLine(sep, e.Bounds.Left + 14, e.Bounds.Y + 0.5f, e.Bounds.Right - 14, e.Bounds.Y + 0.5f);
        }

        // Painting and hit-testing share Cols, so a resize cannot leave icons
        // off their clicks.
        var cols = Cols(e.Bounds);
        bool unknown = Presence.IsUnknown(row.Id);

        // Unknown presence is checked first, so a peer with no report shows a neutral dot rather
        // than red or green.
        Color dot = unknown ? Theme.TextFaint : offline ? Theme.Danger : Theme.Good;
        using (var brush = new SolidBrush(dot))
            g.FillEllipse(brush, cols.Status.X + 18, cols.Status.Y + cols.Status.Height / 2 - 4, 9, 9);
        TextRenderer.DrawText(g, unknown ? "—" : offline ? "Çevrimdışı" : "Çevrimiçi", Theme.FontSecondary,
            new Rectangle(cols.Status.X + 34, cols.Status.Y, cols.Status.Width - 40, cols.Status.Height),
            unknown ? Theme.TextFaint : offline ? Theme.TextDim : Theme.GoodInk,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);

        // Name first and bold — it is what identifies the row; the ID rides
        // beside it, dimmer.
        bool hasName = !string.IsNullOrWhiteSpace(row.Alias);
        Cell(cols.Name, hasName ? row.Alias : "—", Theme.FontBodyStrong, offline ? Theme.TextDim : Theme.Text);
        Cell(cols.Id, DeviceId.Format(row.Id), Theme.FontBody, Theme.TextDim);
        Cell(cols.Last, offline ? row.LastText() + " · çevrimdışı" : row.LastText(), Theme.FontBody, Theme.TextFaint);

        // Glyph-only row actions: three 30px buttons left-packed in the
        // actions column with a gap between them — separate touch targets.
        // Connect is dimmed and inert on a known-offline peer.
        DrawAction(g, RowIcon.Connect, IconRect(cols.Actions, RowIcon.Connect), e.Index, disabled: offline);
        DrawAction(g, RowIcon.Edit, IconRect(cols.Actions, RowIcon.Edit), e.Index);
        DrawAction(g, RowIcon.Delete, IconRect(cols.Actions, RowIcon.Delete), e.Index);
    }

    private void DrawAction(Graphics g, RowIcon which, Rectangle box, int row, bool disabled = false)
    {
        bool rowHot = _hoverRow == row;
        // A disabled glyph never gets the hover chip, so the dimmed Connect on an offline row
        // gives no click cue.
        bool iconHot = rowHot && _hoverIcon == which && !disabled;
        if (iconHot)
        {
            using var chip = Theme.RoundedRect(new RectangleF(box.X, box.Y, box.Width, box.Height), 8);
            using var chipFill = new SolidBrush(Color.White);
            g.FillPath(chipFill, chip);
        }

        Color color = disabled ? Color.FromArgb(70, Theme.TextFaint)
            : iconHot ? (which == RowIcon.Delete ? Theme.Danger : Theme.Accent)
            : rowHot ? Theme.TextDim
            : Color.FromArgb(120, Theme.TextFaint);
        var kind = which switch
        {
            RowIcon.Connect => Glyph.Kind.Enter,
            RowIcon.Edit => Glyph.Kind.Pencil,
            _ => Glyph.Kind.Trash,
        };
        Glyph.Draw(g, kind, RectangleF.Inflate(box, -7, -7), color, 1.7f);
    }

    /// <summary>Hit-test for the action glyphs of one row.</summary>
    private RowIcon Hit(int row, Point p)
    {
        // Uses the same Cols and IconRect as DrawRow, so a hit lands exactly on the painted glyph.
        var acts = Cols(_list.GetItemRectangle(row)).Actions;
        if (IconRect(acts, RowIcon.Connect).Contains(p)) return RowIcon.Connect;
        if (IconRect(acts, RowIcon.Edit).Contains(p)) return RowIcon.Edit;
        if (IconRect(acts, RowIcon.Delete).Contains(p)) return RowIcon.Delete;
        return RowIcon.None;
    }

    // ---------------------------------------------------------------------

    private void OnMove(object? sender, MouseEventArgs e)
    {
        int row = _list.IndexFromPoint(e.Location);
        // Below the last item IndexFromPoint can still return a row index or -1; both out-of-range
        // cases clear the hover.
        if (row < 0 || row >= _page.Count) { SetHover(-1, RowIcon.None); return; }

        SetHover(row, Hit(row, e.Location));
    }

    private void SetHover(int row, RowIcon icon)
    {
        // Skips repaint when nothing changed, since MouseMove fires on every pixel.
        if (_hoverRow == row && _hoverIcon == icon) return;
        var old = _hoverRow;
        _hoverRow = row;
        _hoverIcon = icon;
        _list.Cursor = row >= 0 ? Cursors.Hand : Cursors.Default;
        // Only the old and new rows are repainted; the bounds check guards a stale index after the
        // list shrank.
        if (old >= 0 && old < _list.Items.Count)
            _list.Invalidate(_list.GetItemRectangle(old));
        if (row >= 0 && row < _list.Items.Count)
            _list.Invalidate(_list.GetItemRectangle(row));
    }

    private void OnDown(object? sender, MouseEventArgs e)
    {
        int row = _list.IndexFromPoint(e.Location);
        if (row < 0 || row >= _page.Count) return;
        var icon = Hit(row, e.Location);
        // Selecting first makes ConnectSelected act on the clicked row; a click off the glyphs
        // just selects.
        _list.SelectedIndex = row;
        switch (icon)
        {
            case RowIcon.Connect: ConnectSelected(); break;
            case RowIcon.Edit: EditAlias(_page[row]); break;
            case RowIcon.Delete: Remove(_page[row]); break;
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Relayout();
    }

    private void Relayout()
    {
        int w = ClientSize.Width, h = ClientSize.Height;
        // Below this size the layout would go negative; early sizing passes are ignored and a
        // later resize lays things out.
        if (w < 520 || h < 300) return; // pre-sized at window scale — don't collapse

        int cw = Math.Min(w - 2 * Gut, 1280);
        int cx = (w - cw) / 2;
        _back.Location = new Point(cx, Gut);
        int cardTop = 70;
        // The card is at least 260px tall even if that runs past the bottom of the page.
        _card.SetFace(new Rectangle(cx, cardTop, cw, Math.Max(260, h - cardTop - Gut)));
        var face = _card.Face;

        _search.Bounds = new Rectangle(face.X + 26, face.Y + 72, face.Width - 52, 46);
        int footerY = face.Bottom - 16 - 52;
        _next.Bounds = new Rectangle(face.Right - 26 - 34, footerY + 5, 34, 34);
        _pageLabel.Bounds = new Rectangle(_next.Left - 76, footerY + 5, 72, 34);
        _prev.Bounds = new Rectangle(_pageLabel.Left - 34, footerY + 5, 34, 34);
        _sizeBtn.Bounds = new Rectangle(_prev.Left - 12 - 148, footerY, 148, 44);
        _summary.Bounds = new Rectangle(face.X + 26, footerY, Math.Max(120, _sizeBtn.Left - face.X - 40), 26);
        _message.Bounds = new Rectangle(face.X + 26, footerY + 26, Math.Max(120, _sizeBtn.Left - face.X - 40), 22);

        int tableTop = _search.Bottom + 18 + HeadH; // leave room for the column headers
        // The list is at least one row tall even when the footer leaves less room.
        _list.Bounds = new Rectangle(face.X + 14, tableTop, face.Width - 28, Math.Max(RowH, footerY - 14 - tableTop));
        _empty.Bounds = new Rectangle(face.X + 26, tableTop + 30, face.Width - 52, 70);
    }
}
