namespace Undelete4Free;

/// <summary>
/// TextBox.PlaceholderText, which net48 lacks: a grey hint label inside the box, shown only while
/// the box is empty.
/// </summary>
internal static class TextBoxPlaceholder
{
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Hint(box)?.Text ?? "";
            set
            {
                var hint = Hint(box);
                if (hint is null)
                {
                    hint = new Label { Name = HintName, AutoSize = true, Location = new Point(0, 0), Margin = Padding.Empty, Padding = Padding.Empty, ForeColor = SystemColors.GrayText, BackColor = box.BackColor, Cursor = Cursors.IBeam };
                    // A click on the hint puts the caret in the box, as a click on empty space would.
                    hint.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                    box.BackColorChanged += (_, _) => hint.BackColor = box.BackColor;
                    box.Controls.Add(hint);
                }
                hint.Text = value;
                hint.Visible = box.TextLength == 0;
            }
        }
    }

    private const string HintName = "placeholderHint";

    private static Label? Hint(TextBox box) => box.Controls[HintName] as Label;
}
