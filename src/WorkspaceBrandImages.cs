using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SpareDesktopAgent
{
    /// <summary>
    /// Brand art for products and for Spare itself, looked up as embedded resources named
    /// SpareDesktopAgent.Brands.PRODUCT.png. No art ships, so every lookup finds none.
    /// </summary>
    internal static class WorkspaceBrandImages
    {
        /// <summary>The product's art, or null so the caller can fall back to the program's icon.</summary>
        internal static Image Load(string product)
        {
            Stream stream = typeof(WorkspaceBrandImages).Assembly.GetManifestResourceStream("SpareDesktopAgent.Brands." + product + ".png");
            if (stream == null) return null;
            // A bitmap made from a stream needs that stream for its lifetime; the copy does not.
            using (stream) using (Image decoded = Image.FromStream(stream)) return new Bitmap(decoded);
        }

        /// <summary>
        /// A picture of the product's art for a page; where there is none it is a blank placeholder,
        /// hidden so it cannot cover the labels laid out where it stands.
        /// </summary>
        internal static PictureBox Create(string product)
        {
            Image art = Load(product);
            return new PictureBox
            {
                Image = art,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Size = new Size(36, 36),
                Visible = art != null
            };
        }
    }
}
