/*
 * Stamps a trial watermark onto every page of a PDF. Picture renders a single 1000-pixel square
 * bitmap and splits it into RGB bytes and grayscale alpha. Apply adds these as one image with a
 * soft mask, which all pages share. For each page it wraps the existing content streams between
 * two added streams and registers the image under /RAwm in the page resources. The changed file is
 * saved to the target path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;

namespace DormeTec
{
    // Wersja probna: znak wodny na kazdej stronie.
    static class Watermark
    {
        private const double Tilt = 30;       // stopni
        private const double Part = 0.85;      // bok obrazu jako czesc krotszego boku strony

        public static void Apply(string source, string target)
        {
            PdfFile file = new PdfFile(source);
            List<PdfFile.Page> pages = file.Pages();
            // A PDF without pages throws InvalidDataException, and nothing is written.
            if (pages.Count == 0) throw new InvalidDataException("Brak stron w PDF.");
            byte[] color, alpha;
            int side;
            Picture(out color, out alpha, out side);
            // The alpha image is added first because the colour image refers to its object number
            // through /SMask.
            int mask = file.Add("<< /Type /XObject /Subtype /Image /Width " + side + " /Height " + side
                + " /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /FlateDecode", PdfPage.Deflate(alpha));
            int image = file.Add("<< /Type /XObject /Subtype /Image /Width " + side + " /Height " + side
                + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /SMask " + mask + " 0 R",
                PdfPage.Deflate(color));
            // One shared stream holding only q goes before each page's own contents. The drawing
            // stream then opens with Q, so any transform or colour the page sets is undone before
            // the watermark is drawn.
            int before = file.Add("<<", Encoding.ASCII.GetBytes("q\n"));
            foreach (PdfFile.Page page in pages)
            {
                double width = Math.Abs(page.Box[2] - page.Box[0]);
                double height = Math.Abs(page.Box[3] - page.Box[1]);
                double span = Math.Min(width, height) * Part;
                // Adding the page /Rotate to the tilt keeps the watermark at 30 degrees as the
                // rotated page is displayed.
                double angle = (page.Rotate + Tilt) * Math.PI / 180d;
                double a = span * Math.Cos(angle);
                double b = span * Math.Sin(angle);
                // Example: a 612 by 792 box at the origin with Rotate 0 gives span 520.2, a
                // 450.51, b 260.1, x 210.8 and y 40.7. The matrix below maps the unit square's
                // centre to (306, 396), the middle of the box.
                double x = (page.Box[0] + page.Box[2]) / 2 - (a - b) / 2;
                double y = (page.Box[1] + page.Box[3]) / 2 - (b + a) / 2;
                string draw = "\nQ\nq " + Number(a) + " " + Number(b) + " " + Number(-b) + " " + Number(a)
                    + " " + Number(x) + " " + Number(y) + " cm /RAwm Do Q\n";
                int extra = file.Add("<<", Encoding.ASCII.GetBytes(draw));
                // The page dictionaries are copied before editing. Existing XObjects are kept, and
                // only the /RAwm name is set, replacing any entry that already uses it.
                Dictionary<string, string> resources = new Dictionary<string, string>(page.Resources);
                Dictionary<string, string> xobjects = resources.ContainsKey("/XObject") ? file.Dict(resources["/XObject"]) : new Dictionary<string, string>();
                xobjects["/RAwm"] = image + " 0 R";
                resources["/XObject"] = PdfFile.Text(xobjects);
                Dictionary<string, string> body = new Dictionary<string, string>(page.Body);
                body["/Resources"] = PdfFile.Text(resources);
                // The page's own content references sit between the q stream and the drawing
                // stream, so the watermark is painted last, over the page.
                body["/Contents"] = "[" + before + " 0 R " + file.References(page.Body) + " " + extra + " 0 R]";
                file.Replace(page.Number, PdfFile.Text(body));
            }
            file.Save(target);
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal point in PDF operators. At most four
        /// decimals are written, with trailing zeros dropped; for example, 40.695 stays 40.695.
        /// </summary>
        private static string Number(double value) { return value.ToString("0.####", CultureInfo.InvariantCulture); }

        private static void Picture(out byte[] color, out byte[] alpha, out int side)
        {
            side = 1000;
            using (Bitmap bitmap = new Bitmap(side, side, PixelFormat.Format32bppArgb))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.FromArgb(0, 255, 255, 255));
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    using (Image logo = Branding.Picture("kregi.png"))
                    {
                        if (logo != null)
                        {
                            int width = 400;
                            // Height keeps the logo's aspect ratio: an 800 by 600 logo is drawn
                            // 400 by 300.
                            int height = width * logo.Height / logo.Width;
                            ColorMatrix fade = new ColorMatrix();
                            // Matrix33 scales the logo's alpha to 30 percent.
                            fade.Matrix33 = 0.3f;
                            using (ImageAttributes attributes = new ImageAttributes())
                            {
                                attributes.SetColorMatrix(fade);
                                graphics.DrawImage(logo, new Rectangle((side - width) / 2, 320, width, height), 0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel, attributes);
                            }
                        }
                    }
                    Line(graphics, "TRIAL", side, 60, 280, 960, Color.FromArgb(80, 216, 64, 0));
                    Line(graphics, L.T("wm_buy"), side, 740, 110, 940, Color.FromArgb(105, 216, 64, 0));
                    Line(graphics, "shop.example/p/print-to-pdf", side, 875, 70, 820, Color.FromArgb(105, 69, 79, 86));
                }
                // Format32bppArgb keeps blue, green, red and alpha bytes in memory order, so the
                // loop reverses the first three into RGB. A 32-bit row of 1000 pixels is exactly
                // 4000 bytes, so the whole buffer copies in one call.
                BitmapData locked = bitmap.LockBits(new Rectangle(0, 0, side, side), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                byte[] raw = new byte[side * side * 4];
                try { System.Runtime.InteropServices.Marshal.Copy(locked.Scan0, raw, 0, raw.Length); }
                finally { bitmap.UnlockBits(locked); }
                color = new byte[side * side * 3];
                alpha = new byte[side * side];
                for (int i = 0; i < side * side; i++)
                {
                    alpha[i] = raw[i * 4 + 3];
                    // Fully transparent pixels are written as white, so the colour under a zero
                    // mask value is fixed.
                    bool transparent = alpha[i] == 0;
                    color[i * 3] = transparent ? (byte)255 : raw[i * 4 + 2];
                    color[i * 3 + 1] = transparent ? (byte)255 : raw[i * 4 + 1];
                    color[i * 3 + 2] = transparent ? (byte)255 : raw[i * 4];
                }
            }
        }

        /// <summary>
        /// Draws one line of text centred horizontally at a fixed top. The text is shrunk to fit
        /// the given width but never enlarged.
        /// </summary>
        private static void Line(Graphics g, string text, int side, int top, int size, int width, Color color)
        {
            using (GraphicsPath path = new GraphicsPath())
            using (FontFamily family = new FontFamily("Segoe UI"))
            {
                path.AddString(text, family, 1, size, new PointF(0, 0), StringFormat.GenericTypographic);
                RectangleF bounds = path.GetBounds();
                if (bounds.Width <= 0) return;
                // Example: ink 1200 wide with width 960 gives factor 0.8; ink 500 wide keeps
                // factor 1.
                float factor = Math.Min(1, width / bounds.Width);
                using (Matrix matrix = new Matrix())
                {
                    // Matrix calls prepend by default, so points are first shifted so the ink
                    // bounds start at 0,0, then scaled, then moved. The ink top lands at top,
                    // centred across side.
                    matrix.Translate((side - bounds.Width * factor) / 2f, top);
                    matrix.Scale(factor, factor);
                    matrix.Translate(-bounds.X, -bounds.Y);
                    path.Transform(matrix);
                }
                using (SolidBrush brush = new SolidBrush(color)) g.FillPath(brush, path);
            }
        }
    }
}
