/*
 * Shows a found file's image zoomed, with a bar giving its name, pixel size and upper-case type,
 * and disposes that image when the window closes.
 */
namespace Undelete4Free
{
    public sealed partial class PreviewForm : Form
    {
        public PreviewForm()
        {
            InitializeComponent();
        }

        public PreviewForm(FoundFile file, Image image) : this()
        {
            Text = L.T("PreviewTitle") + " – " + file.SuggestedName;
            picture.Image = image;
            info.Text = $"{file.SuggestedName}   •   {image.Width} × {image.Height}   •   {file.Type.ToUpperInvariant()}";
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The image passed in is disposed here, so callers must not use it after closing;
            // detaching it first keeps the box from holding a disposed image.
            var image = picture.Image;
            picture.Image = null;
            image?.Dispose();
            base.OnFormClosed(e);
        }
    }
}
