/*
 * Builds a fixed-size About dialog. A one-column table shows the title, a line built from the
 * passed version and a language line, with a Close button in the bottom row. When the dialog is
 * shown modally, the button's OK result closes it, and both Enter and Escape press it.
 */
namespace Undelete4Free;

public sealed class AboutForm : Form
{
    public AboutForm(string version)
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(24, 20, 24, 16) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Row 3 stays empty and takes all leftover height, which pushes the Close button in row 4
        // to the bottom of the 220 px client area.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var close = new Button
        {
            Text = L.T("Close"),
            DialogResult = DialogResult.OK,
            Anchor = AnchorStyles.Right,
            AutoSize = true,
            MinimumSize = new Size(100, 32)
        };
        Theme.Primary(close);
        layout.Controls.Add(new Label { Text = L.T("AppTitle"), AutoSize = true, Font = new Font("Segoe UI", 16F, FontStyle.Bold), Margin = new Padding(0, 0, 0, 8) }, 0, 0);
        layout.Controls.Add(new Label { Name = "version", Text = L.F("AboutVersion", version), AutoSize = true, Margin = new Padding(2, 0, 0, 4) }, 0, 1);
        layout.Controls.Add(new Label { Text = L.F("AboutLanguage", L.LanguageName), AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(2, 0, 0, 4) }, 0, 2);
        layout.Controls.Add(close, 0, 4);
        Controls.Add(layout);
        Text = L.T("About");
        AcceptButton = CancelButton = close;
        BackColor = Color.FromArgb(248, 248, 248);
        ClientSize = new Size(420, 220);
        Font = new Font("Segoe UI", 9F);
        // A fixed dialog border and no maximize or minimize boxes keep the 420 x 220 layout at its
        // set size.
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
    }
}
