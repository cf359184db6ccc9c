namespace Priralor;

/// <summary>
/// The band at the bottom of a Priralor window: the app's slug on the left, its version on the right.
/// </summary>
internal sealed class FooterBand : TableLayoutPanel
{
    internal FooterBand(string slug, string version)
    {
        Dock = DockStyle.Bottom;
        AutoSize = true;
        ColumnCount = 2;
        Padding = new Padding(12, 4, 12, 4);
        BackColor = Brand.Band;
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        Controls.Add(new Label { Text = slug, AutoSize = true, ForeColor = Brand.Muted });
        Controls.Add(new Label { Text = version, AutoSize = true, ForeColor = Brand.Muted, Anchor = AnchorStyles.Right });
    }
}
