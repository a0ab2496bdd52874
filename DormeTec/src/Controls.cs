/*
 * Supplies the language picker used across the program's windows and the small flag drawn beside
 * each entry. LanguageBox fills itself with the codes from L.Codes and selects L.Current. It draws
 * every item itself, passing a flag rectangle to Flags.Draw and the native name from L.Name to
 * TextRenderer. Flags.Draw clips to the rectangle and paints a design chosen by language code from
 * band, column, cross and shape helpers. It then restores the clip and outlines the rectangle in
 * gray.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DormeTec
{
    // Lista jezykow: flaga i nazwa jezyka, zeby wygladala tak samo
    // we wszystkich oknach programu.
    internal class LanguageBox : ComboBox
    {
        public LanguageBox()
        {
            // DropDownList limits the user to the listed codes. OwnerDrawFixed sends every item
            // through OnDrawItem at ItemHeight.
            DropDownStyle = ComboBoxStyle.DropDownList;
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = 20;
            MaxDropDownItems = L.Codes.Length;
            IntegralHeight = false;
            // With IntegralHeight off, the list is sized to show every language without scrolling,
            // plus 2 pixels for the border. 19 codes at 20 pixels give 382.
            DropDownHeight = ItemHeight * L.Codes.Length + 2;
            foreach (var code in L.Codes) Items.Add(code);
            SelectedItem = L.Current;
        }

        /// <summary>
        /// Null when nothing is selected, otherwise the selected code string.
        /// </summary>
        public string Code { get { return SelectedItem as string; } }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            // Index is -1 when the closed box has no selection. Only the background is painted
            // then.
            if (e.Index < 0) return;
            var code = (string)Items[e.Index];
            // With 20-pixel items, fh is 14, so the flag is 21 by 14 pixels, 4 pixels from the
            // left and 3 from the top. The floor keeps the flag at least 10 pixels high.
            int fh = Math.Max(10, e.Bounds.Height - 6);
            var flag = new Rectangle(e.Bounds.Left + 4, e.Bounds.Top + (e.Bounds.Height - fh) / 2,
                fh * 3 / 2, fh);
            Flags.Draw(e.Graphics, code, flag);
            // The text starts 8 pixels after the flag and takes the rest of the row.
            var textArea = new Rectangle(flag.Right + 8, e.Bounds.Top,
                e.Bounds.Right - flag.Right - 8, e.Bounds.Height);
            // NoPrefix keeps an ampersand in a name from being drawn as an underline marker.
            TextRenderer.DrawText(e.Graphics, L.Name(code), Font, textArea, e.ForeColor,
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }

    internal static class Flags
    {
        public static void Draw(Graphics g, string code, Rectangle r)
        {
            // The clip is saved and intersected with the flag rectangle so shapes that overhang
            // it, such as the pie or the star, stay inside. It is restored before the border is
            // drawn.
            var saved = g.Clip;
            g.SetClip(r, System.Drawing.Drawing2D.CombineMode.Intersect);
            Color white = Color.White;
            // A code without a case paints nothing here and gets only the gray border.
            switch (code)
            {
                case "pl":
                    Rows(g, r, white, Rgb(0xDC143C)); break;
                case "de":
                    Rows(g, r, Color.Black, Rgb(0xDD0000), Rgb(0xFFCE00)); break;
                case "hu":
                    Rows(g, r, Rgb(0xCE2939), white, Rgb(0x477050)); break;
                case "nl":
                    Rows(g, r, Rgb(0xAE1C28), white, Rgb(0x21468B)); break;
                case "ru":
                    Rows(g, r, white, Rgb(0x0039A6), Rgb(0xD52B1E)); break;
                case "uk":
                    Rows(g, r, Rgb(0x0057B7), Rgb(0xFFD700)); break;
                case "es":
                    // Four bands with the same color twice in the middle form one centre band
                    // about twice as tall. At 14 pixels the bands are 3, 4, 3 and 4, so the centre
                    // is 7.
                    Rows(g, r, Rgb(0xAA151B), Rgb(0xF1BF00), Rgb(0xF1BF00), Rgb(0xAA151B)); break;
                case "fr":
                    Columns(g, r, Rgb(0x0055A4), white, Rgb(0xEF4135)); break;
                case "it":
                    Columns(g, r, Rgb(0x009246), white, Rgb(0xCE2B37)); break;
                case "ro":
                    Columns(g, r, Rgb(0x002B7F), Rgb(0xFCD116), Rgb(0xCE1126)); break;
                case "da":
                    // Passing the same color for outer and inner makes Cross draw a single-color
                    // cross.
                    Cross(g, r, Rgb(0xC8102E), white, white); break;
                case "sv":
                    Cross(g, r, Rgb(0x006AA7), Rgb(0xFECC00), Rgb(0xFECC00)); break;
                case "no":
                    Cross(g, r, Rgb(0xBA0C2F), white, Rgb(0x00205B)); break;
                case "cs":
                    Rows(g, r, white, Rgb(0xD7141A));
                    // Triangle from the top-left and bottom-left corners to the centre of the
                    // flag.
                    Polygon(g, Rgb(0x11457E), new Point(r.Left, r.Top),
                        new Point(r.Left + r.Width / 2, r.Top + r.Height / 2), new Point(r.Left, r.Bottom));
                    break;
                case "sl":
                    Rows(g, r, white, Rgb(0x005DA4), Rgb(0xED1C24));
                    // Extra rectangles over the bands, positioned as integer fractions of the flag
                    // size.
                    Fill(g, Rgb(0x005DA4), r.Left + r.Width / 6, r.Top + r.Height / 6,
                        r.Width / 4, r.Height * 2 / 5);
                    Fill(g, white, r.Left + r.Width / 6 + 1, r.Top + r.Height * 2 / 5,
                        r.Width / 4 - 2, 2);
                    break;
                case "sk":
                    Rows(g, r, white, Rgb(0x0B4EA2), Rgb(0xEE1C25));
                    Fill(g, white, r.Left + r.Width / 6 - 1, r.Top + r.Height / 5,
                        r.Width / 3 + 2, r.Height * 3 / 5 + 1);
                    Fill(g, Rgb(0xEE1C25), r.Left + r.Width / 6, r.Top + r.Height / 5 + 1,
                        r.Width / 3, r.Height * 3 / 5 - 1);
                    Fill(g, white, r.Left + r.Width / 3 - 1, r.Top + r.Height / 4 + 1,
                        2, r.Height / 2 - 1);
                    Fill(g, white, r.Left + r.Width / 4 - 1, r.Top + r.Height * 2 / 5,
                        r.Width / 6 + 2, 2);
                    break;
                case "en":
                    Fill(g, white, r.Left, r.Top, r.Width, r.Height);
                    // Seven stripes start every 2/13 of the height, each H/13 tall but at least 1
                    // pixel. At height 14 they start at 0, 2, 4 through 12 and are 1 pixel tall.
                    for (int s = 0; s < 7; s++)
                        Fill(g, Rgb(0xB22234), r.Left, r.Top + s * 2 * r.Height / 13, r.Width,
                            Math.Max(1, r.Height / 13));
                    // Top-left block covering half the width and just over half the height, then a
                    // 1-pixel dot every 3 pixels inside it.
                    Fill(g, Rgb(0x3C3B6E), r.Left, r.Top, r.Width / 2, r.Height / 2 + 1);
                    for (int y = 1; y < r.Height / 2; y += 3)
                        for (int x = 1; x < r.Width / 2 - 1; x += 3)
                            Fill(g, white, r.Left + x, r.Top + y, 1, 1);
                    break;
                case "ko":
                    Fill(g, white, r.Left, r.Top, r.Width, r.Height);
                    // A square about half the height across, centred horizontally. Pie angles run
                    // clockwise from the x axis, so 180 to 360 is the upper half and 0 to 180 the
                    // lower.
                    var yinYang = new Rectangle(r.Left + r.Width / 2 - r.Height / 4 - 1,
                        r.Top + r.Height / 4, r.Height / 2 + 1, r.Height / 2 + 1);
                    using (var red = new SolidBrush(Rgb(0xCD2E3A)))
                        g.FillPie(red, yinYang, 180, 180);
                    using (var blue = new SolidBrush(Rgb(0x0047A0)))
                        g.FillPie(blue, yinYang, 0, 180);
                    // Two small black bars near each of the four corners, 2 pixels from the edges.
                    foreach (int bar in new[] { r.Left + 2, r.Right - 5 })
                    {
                        Fill(g, Color.Black, bar, r.Top + 2, 3, 2);
                        Fill(g, Color.Black, bar, r.Bottom - 4, 3, 2);
                    }
                    break;
                case "zh":
                    Fill(g, Rgb(0xDE2910), r.Left, r.Top, r.Width, r.Height);
                    // Star centred at a quarter of the width and 35% of the height, with a radius
                    // of 28% of the height.
                    Star(g, r.Left + r.Width / 4f, r.Top + r.Height * 0.35f, r.Height * 0.28f);
                    for (int s = 0; s < 4; s++)
                        Fill(g, Rgb(0xFFDE00), r.Left + r.Width / 2 - (s == 0 ? 2 : (s == 3 ? 2 : 0)),
                            r.Top + 1 + s * (r.Height - 3) / 4, 2, 2);
                    break;
            }
            g.Clip = saved;
            // Drawn after the clip is restored. Width and height minus 1 keep the 1-pixel outline
            // inside r.
            using (var pen = new Pen(Color.FromArgb(150, 150, 150)))
                g.DrawRectangle(pen, r.Left, r.Top, r.Width - 1, r.Height - 1);
        }

        /// <summary>
        /// Unpacks 0xRRGGBB into an opaque color: red from bits 16 to 23, green from 8 to 15, blue
        /// from 0 to 7.
        /// </summary>
        private static Color Rgb(int value) { return Color.FromArgb(255, (value >> 16) & 255, (value >> 8) & 255, value & 255); }

        private static void Fill(Graphics g, Color color, int x, int y, int w, int h)
        {
            using (var brush = new SolidBrush(color)) g.FillRectangle(brush, x, y, w, h);
        }

        private static void Polygon(Graphics g, Color color, params Point[] points)
        {
            using (var brush = new SolidBrush(color)) g.FillPolygon(brush, points);
        }

        private static void Rows(Graphics g, Rectangle r, params Color[] colors)
        {
            for (int i = 0; i < colors.Length; i++)
            {
                // Band edges come from i*H/n with integer division, so the bands fill the height
                // without a gap even when it does not divide evenly. H=14 with three colors gives
                // tops 0, 4 and 9 and heights 4, 5 and 5.
                int top = r.Top + i * r.Height / colors.Length;
                Fill(g, colors[i], r.Left, top, r.Width, r.Top + (i + 1) * r.Height / colors.Length - top);
            }
        }

        private static void Columns(Graphics g, Rectangle r, params Color[] colors)
        {
            for (int i = 0; i < colors.Length; i++)
            {
                // Same edge rule across the width. 21 pixels in three columns give 7 each.
                int left = r.Left + i * r.Width / colors.Length;
                Fill(g, colors[i], left, r.Top, r.Left + (i + 1) * r.Width / colors.Length - left, r.Height);
            }
        }

        private static void Cross(Graphics g, Rectangle r, Color back, Color outer, Color inner)
        {
            Fill(g, back, r.Left, r.Top, r.Width, r.Height);
            // The arm is a quarter of the height but at least 3, and the vertical arm starts at
            // 3/10 of the width. At 21 by 14: arm width 3, vertical arm at Left+6, horizontal arm
            // at Top+5.
            int width = Math.Max(3, r.Height / 4), x = r.Left + r.Width * 3 / 10, y = r.Top + (r.Height - width) / 2;
            Fill(g, outer, x, r.Top, width, r.Height);
            Fill(g, outer, r.Left, y, r.Width, width);
            // The inner color is drawn 1 pixel inside each arm, leaving a 1-pixel edge of the
            // outer color. With width 3 the inner stripe is 1 pixel.
            if (inner == outer) return;
            Fill(g, inner, x + 1, r.Top, width - 2, r.Height);
            Fill(g, inner, r.Left, y + 1, r.Width, width - 2);
        }

        private static void Star(Graphics g, float cx, float cy, float radius)
        {
            var points = new PointF[10];
            for (int i = 0; i < 10; i++)
            {
                // Ten points 36 degrees apart, starting straight up and alternating the full
                // radius with 40% of it, form a five-pointed star.
                double angle = -Math.PI / 2 + i * Math.PI / 5;
                float d = i % 2 == 0 ? radius : radius * 0.4f;
                points[i] = new PointF(cx + d * (float)Math.Cos(angle), cy + d * (float)Math.Sin(angle));
            }
            using (var brush = new SolidBrush(Rgb(0xFFDE00))) g.FillPolygon(brush, points);
        }
    }
}
