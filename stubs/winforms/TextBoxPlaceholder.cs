// A stand-in for .NET 8 Windows Forms members that Mono lacks (net48 lacks them too), so that the
// client's .NET 8 lines compile and work unchanged; on .NET 8 the framework's own members win.
using System.Drawing;
using System.Runtime.CompilerServices;

namespace System.Windows.Forms;

public static class WinFormsMembers
{
    private static readonly ConditionalWeakTable<TextBox, Label> Hints = new();

    extension(TextBox box)
    {
        /// <summary>
        /// .NET 8'deki gibi: kutu boşken ve odakta değilken gösterilen silik ipucu yazısı. Kutunun
        /// içine konan bir etiketle çizilir; etikete tıklamak kutuya odaklanır.
        /// </summary>
        public string PlaceholderText
        {
            get => Hints.TryGetValue(box, out var hint) ? hint.Text : "";
            set
            {
                if (!Hints.TryGetValue(box, out var hint))
                {
                    hint = new Label { AutoSize = false, UseMnemonic = false, Location = new Point(1, 1), Cursor = Cursors.IBeam };
                    Hints.Add(box, hint);
                    hint.MouseDown += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => Sync(box, hint);
                    box.GotFocus += (_, _) => Sync(box, hint);
                    box.LostFocus += (_, _) => Sync(box, hint);
                    box.Resize += (_, _) => Sync(box, hint);
                    box.Controls.Add(hint);
                }
                hint.Text = value ?? "";
                Sync(box, hint);
            }
        }
    }

    private static void Sync(TextBox box, Label hint)
    {
        Color fore = box.ForeColor, back = box.BackColor;
        hint.Font = box.Font;
        hint.BackColor = back;
        hint.ForeColor = Color.FromArgb((fore.R + back.R) / 2, (fore.G + back.G) / 2, (fore.B + back.B) / 2);
        hint.Size = new Size(Math.Max(0, box.ClientSize.Width - 2), Math.Max(0, box.ClientSize.Height - 2));
        hint.Visible = hint.Text.Length > 0 && box.TextLength == 0 && !box.Focused;
    }
}
