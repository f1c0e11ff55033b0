namespace Undelete4Free;

public sealed partial class PreviewForm : Form
{
    private System.ComponentModel.IContainer components = null;
    internal System.Windows.Forms.PictureBox picture;
    internal System.Windows.Forms.Label info;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        picture = new PictureBox();
        info = new Label();
        ((System.ComponentModel.ISupportInitialize)picture).BeginInit();
        SuspendLayout();

        picture.BackColor = Color.FromArgb(32, 32, 32);
        picture.Dock = DockStyle.Fill;
        picture.Name = "picture";
        picture.SizeMode = PictureBoxSizeMode.Zoom;

        info.BackColor = Color.White;
        info.Dock = DockStyle.Bottom;
        info.Height = 34;
        info.Name = "info";
        info.Padding = new Padding(12, 0, 12, 0);
        info.TextAlign = ContentAlignment.MiddleLeft;

        BackColor = Color.White;
        ClientSize = new Size(900, 700);
        Controls.Add(picture);
        Controls.Add(info);
        MinimumSize = new Size(480, 360);
        Name = "PreviewForm";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ((System.ComponentModel.ISupportInitialize)picture).EndInit();
        ResumeLayout(false);
    }
}
