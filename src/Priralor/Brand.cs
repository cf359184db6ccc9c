using System.Drawing.Imaging;

namespace Priralor;

/// <summary>
/// The shared Priralor look: a header band with the app's mark, number and title, a footer band,
/// and the body between them.
/// </summary>
internal static class Brand
{
    internal static readonly Color Muted = Color.FromArgb(140, 146, 158);
    internal static readonly Color Band = Color.FromArgb(26, 29, 36);
    private static readonly Color Ink = Color.FromArgb(30, 34, 42), Paper = Color.FromArgb(246, 246, 244);
    /// <summary>
    /// Tile and dot colours by AppMark value, in AppMark's order.
    /// </summary>
    private static readonly (Color Tile, Color Dots)[] Palettes =
    [
        (Color.FromArgb(196, 64, 52), Color.FromArgb(236, 150, 140)),
        (Color.FromArgb(70, 96, 160), Color.FromArgb(160, 182, 230)),
        (Color.FromArgb(150, 98, 44), Color.FromArgb(226, 184, 130)),
        (Color.FromArgb(122, 78, 160), Color.FromArgb(200, 170, 232)),
        (Color.FromArgb(44, 128, 96), Color.FromArgb(140, 212, 180)),
    ];

    /// <summary>
    /// The mark name is an AppMark name in any case; another name throws.
    /// </summary>
    internal static (Color Tile, Color Dots) Theme(string mark) =>
        Palettes[(int)(AppMark)Enum.Parse(typeof(AppMark), mark, true)];

    /// <summary>
    /// Adds the header and footer bands to the form and returns the body that fills the rest.
    /// </summary>
    internal static Panel Frame(Form form, string title, string number, string mark, string slug, string version)
    {
        var theme = Theme(mark);
        form.BackColor = Paper;
        form.ForeColor = Ink;
        var tile = new Panel { Size = new Size(34, 34), BackColor = theme.Tile, Margin = new Padding(0, 0, 12, 0) };
        tile.Paint += (_, e) =>
        {
            // Three by three dots, spaced by the tile's size.
            using var dots = new SolidBrush(theme.Dots);
            float step = tile.ClientSize.Width / 4F, size = step / 2F;
            for (int row = 1; row <= 3; row++)
                for (int column = 1; column <= 3; column++)
                    e.Graphics.FillEllipse(dots, column * step - size / 2, row * step - size / 2, size, size);
        };
        var header = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, BackColor = Band, Padding = new Padding(16, 10, 16, 10) };
        var heading = new Font(form.Font.FontFamily, 14F, FontStyle.Bold);
        header.Controls.Add(tile);
        header.Controls.Add(new Label { Text = number, AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = theme.Dots, Font = heading });
        header.Controls.Add(new Label { Text = title, AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.White, Font = heading });
        var body = new Panel { Dock = DockStyle.Fill };
        // Docking runs from the last control added, so the body, added first, takes what is left.
        form.Controls.Add(body);
        form.Controls.Add(header);
        form.Controls.Add(new FooterBand(slug, version));
        return body;
    }

    internal static Label Section(string text) =>
        new() { Text = text, ForeColor = Ink, Font = new Font("Segoe UI", 12F, FontStyle.Bold), Margin = new Padding(3, 0, 3, 4) };

    internal static void Button(Button button, bool primary)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.UseVisualStyleBackColor = false;
        button.BackColor = primary ? Ink : Color.White;
        button.ForeColor = primary ? Color.White : Ink;
        button.FlatAppearance.BorderColor = primary ? Ink : Muted;
    }

    /// <summary>
    /// Shows the form and saves a PNG picture of its window. Under Mono, DrawToBitmap paints only
    /// the form's background, so the shown window is copied from the screen once it has painted.
    /// </summary>
    internal static void Preview(Form form, string output)
    {
        form.Show();
        for (int pass = 0; pass < 20; pass++) { Application.DoEvents(); Thread.Sleep(25); }
        Rectangle bounds = form.RectangleToScreen(form.ClientRectangle);
        using (var picture = new Bitmap(bounds.Width, bounds.Height))
        {
            using (var graphics = Graphics.FromImage(picture))
                graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            picture.Save(output, ImageFormat.Png);
        }
        form.Close();
    }
}
