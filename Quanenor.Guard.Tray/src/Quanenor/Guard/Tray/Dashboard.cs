using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Quanenor.Guard.Tray;

/// <summary>The dashboard window: a sidebar with a row for each nav icon, and a header naming the selected row.</summary>
internal sealed class Dashboard : Form
{
    // Glyph's sidebar icons in its order, named as its comments name them ("&" shown as is: UseMnemonic off).
    private static readonly (string Icon, string Name)[] Nav =
    {
        (Glyph.Home, "Home"), (Glyph.Clock, "Clock"), (Glyph.Globe, "Sites"), (Glyph.Apps, "Apps"),
        (Glyph.Chat, "AI & accountability"), (Glyph.Settings, "Settings"), (Glyph.Shield, "Shield"), (Glyph.Warning, "Incidents"),
    };

    /// <summary>
    /// Mnemonics are off so the "&amp;" in "AI &amp; accountability" shows instead of underlining
    /// the next letter.
    /// </summary>
    private readonly Label header = new()
    {
        Dock = DockStyle.Top, Height = 64, Padding = new Padding(24, 0, 0, 0),
        TextAlign = ContentAlignment.MiddleLeft, Font = Theme.Semi(18), UseMnemonic = false,
    };
    private readonly List<Label> rows = new();

    public Dashboard()
    {
        Text = "Quanenor Guard";
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        ClientSize = new Size(880, 560);
        var side = new Panel { Dock = DockStyle.Left, Width = 240, BackColor = Theme.Side };
        // Rows step 44 pixels and are 40 high, so the eighth row starts at 324.
        for (var i = 0; i < Nav.Length; i++)
        {
            var top = 16 + i * 44;
            var icon = new Label { Text = Nav[i].Icon, Font = Glyph.Font(14), Bounds = new Rectangle(12, top, 36, 40), TextAlign = ContentAlignment.MiddleCenter };
            var name = new Label { Text = Nav[i].Name, Font = Theme.Ui(11), Bounds = new Rectangle(52, top, 180, 40), TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
            // Clicking the icon selects the same row as clicking its name.
            icon.Click += (_, _) => Choose(name);
            name.Click += (_, _) => Choose(name);
            side.Controls.Add(icon);
            side.Controls.Add(name);
            rows.Add(name);
        }
        // The last control added docks first: the sidebar takes the full height, the header the rest of the top.
        Controls.Add(header);
        Controls.Add(side);
        // The first row is selected at start, so the header is never empty.
        Choose(rows[0]);
    }

    private void Choose(Label row)
    {
        // Exactly one row carries the accent colour.
        foreach (var r in rows) r.ForeColor = r == row ? Theme.Accent : Theme.Text;
        header.Text = row.Text;
    }
}
