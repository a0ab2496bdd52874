using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DormeTec
{
    // Lista wyboru jezyka: rysowane flagi, nie emoji
    internal class LanguageBox : ComboBox
    {
        public LanguageBox()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = 20;
            // The list shows every language without scrolling. Each item is 20 pixels high, plus 2
            // for the border, with integral height off so that exact size is kept.
            MaxDropDownItems = Localizer.Codes.Length;
            IntegralHeight = false;
            DropDownHeight = 20 * Localizer.Codes.Length + 2;
            foreach (string code in Localizer.Codes) Items.Add(code);
            SelectedItem = Localizer.Current;
        }
        public string Code { get { return SelectedItem as string; } }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            // An index of -1 is drawn for an empty edit area, where only the background is
            // painted.
            if (e.Index < 0) return;
            string code = (string)Items[e.Index];
            // The flag is at least 10 pixels high and keeps a 3:2 ratio. For example, a 20 pixel
            // row gives 14 by 21.
            int fh = Math.Max(10, e.Bounds.Height - 6);
            Rectangle flag = new Rectangle(e.Bounds.Left + 4, e.Bounds.Top + (e.Bounds.Height - fh) / 2, fh * 3 / 2, fh);
            Flags.Draw(e.Graphics, code, flag);
            Rectangle text = new Rectangle(flag.Right + 8, e.Bounds.Top, e.Bounds.Right - flag.Right - 8, e.Bounds.Height);
            // NoPrefix keeps an '&' in a name from being drawn as a mnemonic underline.
            TextRenderer.DrawText(e.Graphics, Localizer.Name(code), Font, text, e.ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }

    // Flagi rysowane z kolorow, bez plikow graficznych
    internal static class Flags
    {
        public static void Draw(Graphics g, string code, Rectangle r)
        {
            // Clipping to the flag rectangle keeps any overhanging shape inside it. The old clip
            // is put back before the border is drawn over the edge.
            Region old = g.Clip;
            g.SetClip(r, CombineMode.Intersect);
            Color white = Color.White;
            switch (code)
            {
                case "pl": Rows(g, r, white, Rgb(0xDC143C)); break;
                case "ru": Rows(g, r, white, Rgb(0x0039A6), Rgb(0xD52B1E)); break;
                case "uk": Rows(g, r, Rgb(0x0057B7), Rgb(0xFFD700)); break;
                case "de": Rows(g, r, Color.Black, Rgb(0xDD0000), Rgb(0xFFCE00)); break;
                case "hu": Rows(g, r, Rgb(0xCE2939), white, Rgb(0x477050)); break;
                case "nl": Rows(g, r, Rgb(0xAE1C28), white, Rgb(0x21468B)); break;
                // The middle colour is listed twice, so the band gets half the height and the
                // outer bands a quarter each.
                case "es": Rows(g, r, Rgb(0xAA151B), Rgb(0xF1BF00), Rgb(0xF1BF00), Rgb(0xAA151B)); break;
                case "fr": Columns(g, r, Rgb(0x0055A4), white, Rgb(0xEF4135)); break;
                case "it": Columns(g, r, Rgb(0x009246), white, Rgb(0xCE2B37)); break;
                case "ro": Columns(g, r, Rgb(0x002B7F), Rgb(0xFCD116), Rgb(0xCE1126)); break;
                case "da": Cross(g, r, Rgb(0xC8102E), white, white); break;
                case "sv": Cross(g, r, Rgb(0x006AA7), Rgb(0xFECC00), Rgb(0xFECC00)); break;
                case "no": Cross(g, r, Rgb(0xBA0C2F), white, Rgb(0x00205B)); break;
                case "cs":
                    Rows(g, r, white, Rgb(0xD7141A));
                    Polygon(g, Rgb(0x11457E), new Point(r.Left, r.Top), new Point(r.Left + r.Width / 2, r.Top + r.Height / 2), new Point(r.Left, r.Bottom));
                    break;
                case "sl":
                    Rows(g, r, white, Rgb(0x005DA4), Rgb(0xED1C24));
                    Fill(g, Rgb(0x005DA4), r.Left + r.Width / 6, r.Top + r.Height / 6, r.Width / 4, r.Height * 2 / 5);
                    // These stripes are at least two pixels wide so they stay visible at small
                    // sizes.
                    Fill(g, white, r.Left + r.Width / 6 + 1, r.Top + r.Height * 2 / 5, r.Width / 4 - 2, 2);
                    break;
                case "sk":
                    Rows(g, r, white, Rgb(0x0B4EA2), Rgb(0xEE1C25));
                    Fill(g, white, r.Left + r.Width / 6 - 1, r.Top + r.Height / 5, r.Width / 3 + 2, r.Height * 3 / 5 + 1);
                    Fill(g, Rgb(0xEE1C25), r.Left + r.Width / 6, r.Top + r.Height / 5 + 1, r.Width / 3, r.Height * 3 / 5 - 1);
                    Fill(g, white, r.Left + r.Width / 3 - 1, r.Top + r.Height / 4 + 1, 2, r.Height / 2 - 1);
                    Fill(g, white, r.Left + r.Width / 4 - 1, r.Top + r.Height * 2 / 5, r.Width / 6 + 2, 2);
                    break;
                case "en":
                    Fill(g, white, r.Left, r.Top, r.Width, r.Height);
                    // This draws seven red stripes on 13 equal rows. For example, with a height of
                    // 14, stripe i starts at i*28/13 and is 1 pixel tall.
                    for (int i = 0; i < 7; i++)
                        Fill(g, Rgb(0xB22234), r.Left, r.Top + i * 2 * r.Height / 13, r.Width, Math.Max(1, r.Height / 13));
                    Fill(g, Rgb(0x3C3B6E), r.Left, r.Top, r.Width / 2, r.Height / 2 + 1);
                    // Stars are single white pixels on a 3 pixel grid inside the canton.
                    for (int row = 1; row < r.Height / 2; row += 3)
                        for (int col = 1; col < r.Width / 2 - 1; col += 3)
                            Fill(g, white, r.Left + col, r.Top + row, 1, 1);
                    break;
                case "ko":
                    Fill(g, white, r.Left, r.Top, r.Width, r.Height);
                    Rectangle circle = new Rectangle(r.Left + r.Width / 2 - r.Height / 4 - 1, r.Top + r.Height / 4, r.Height / 2 + 1, r.Height / 2 + 1);
                    using (Brush red = new SolidBrush(Rgb(0xCD2E3A))) g.FillPie(red, circle, 180, 180);
                    using (Brush blue = new SolidBrush(Rgb(0x0047A0))) g.FillPie(blue, circle, 0, 180);
                    // Bars sit 2 pixels in from each side, and the 3 pixel width sets the right
                    // one at Right-5.
                    int[] barX = { r.Left + 2, r.Right - 5 };
                    foreach (int bx in barX)
                    {
                        Fill(g, Color.Black, bx, r.Top + 2, 3, 2);
                        Fill(g, Color.Black, bx, r.Bottom - 4, 3, 2);
                    }
                    break;
                case "zh":
                    Fill(g, Rgb(0xDE2910), r.Left, r.Top, r.Width, r.Height);
                    Star(g, r.Left + r.Width / 4f, r.Top + r.Height * 0.35f, r.Height * 0.28f);
                    // Cztery male gwiazdy obok duzej
                    for (int small = 0; small < 4; small++)
                        Fill(g, Rgb(0xFFDE00), r.Left + r.Width / 2 - (small % 3 == 0 ? 2 : 0),
                            r.Top + 1 + small * (r.Height - 3) / 4, 2, 2);
                    break;
            }
            g.Clip = old;
            using (Pen border = new Pen(Color.FromArgb(150, 150, 150)))
                g.DrawRectangle(border, r.Left, r.Top, r.Width - 1, r.Height - 1);
        }
        /// <summary>
        /// The input is 0xRRGGBB. Alpha is forced to opaque, and any bits above 24 are ignored.
        /// </summary>
        static Color Rgb(int value) { return Color.FromArgb(255, (value >> 16) & 255, (value >> 8) & 255, value & 255); }
        static void Fill(Graphics g, Color color, int x, int y, int w, int h)
        {
            using (Brush b = new SolidBrush(color)) g.FillRectangle(b, x, y, w, h);
        }
        static void Polygon(Graphics g, Color color, params Point[] points)
        {
            using (Brush b = new SolidBrush(color)) g.FillPolygon(b, points);
        }
        /// <summary>
        /// Each band ends where the next begins, computed from the rectangle's own edges, so
        /// rounding leaves no gaps. For example, a height of 14 split three ways gives 4, 5 and 5.
        /// </summary>
        static void Rows(Graphics g, Rectangle r, params Color[] colors)
        {
            for (int i = 0; i < colors.Length; i++)
            {
                int top = r.Top + i * r.Height / colors.Length;
                Fill(g, colors[i], r.Left, top, r.Width, r.Top + (i + 1) * r.Height / colors.Length - top);
            }
        }
        static void Columns(Graphics g, Rectangle r, params Color[] colors)
        {
            for (int i = 0; i < colors.Length; i++)
            {
                int left = r.Left + i * r.Width / colors.Length;
                Fill(g, colors[i], left, r.Top, r.Left + (i + 1) * r.Width / colors.Length - left, r.Height);
            }
        }
        static void Cross(Graphics g, Rectangle r, Color back, Color outer, Color inner)
        {
            Fill(g, back, r.Left, r.Top, r.Width, r.Height);
            // The cross arm is at least 3 pixels, so an inner stripe of arm-2 is still 1 pixel
            // wide.
            int arm = Math.Max(3, r.Height / 4);
            int vertical = r.Left + r.Width * 3 / 10;
            int horizontal = r.Top + (r.Height - arm) / 2;
            Fill(g, outer, vertical, r.Top, arm, r.Height);
            Fill(g, outer, r.Left, horizontal, r.Width, arm);
            // When both colours match, a second pass would paint the same pixels again, so it is
            // skipped.
            if (inner == outer) return;
            Fill(g, inner, vertical + 1, r.Top, arm - 2, r.Height);
            Fill(g, inner, r.Left, horizontal + 1, r.Width, arm - 2);
        }
        static void Star(Graphics g, float cx, float cy, float radius)
        {
            PointF[] p = new PointF[10];
            for (int i = 0; i < 10; i++)
            {
                // Points alternate between the outer and 0.4 inner radius, every 36 degrees,
                // starting straight up.
                double angle = -Math.PI / 2 + i * Math.PI / 5;
                float d = i % 2 == 0 ? radius : radius * 0.4f;
                p[i] = new PointF(cx + d * (float)Math.Cos(angle), cy + d * (float)Math.Sin(angle));
            }
            using (Brush b = new SolidBrush(Rgb(0xFFDE00))) g.FillPolygon(b, p);
        }
    }
}
