/*
 * Paints a heading as three text runs drawn side by side, with the middle run in a different
 * colour, using a double-buffered bold font.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DormeTec {
    internal class TitleText : Control {
        public TitleText() {
            DoubleBuffered = true;
            Font = new Font("Segoe UI", 20F, FontStyle.Bold);
        }

        protected override void OnPaint(PaintEventArgs e) {
            string[] parts = { "Print-to-", "PDF", " - " + L.T("settings") };
            Color[] colors = { SettingsForm.Dark, SettingsForm.Orange, SettingsForm.Dark };
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
            int x = 0;
            for (int i = 0; i < parts.Length; i++) {
                TextRenderer.DrawText(e.Graphics, parts[i], Font, new Point(x, 0), colors[i], flags);
                // Each run starts where the previous run's measured width ends, and both calls use
                // the same flags so the runs meet without gaps.
                x += TextRenderer.MeasureText(e.Graphics, parts[i], Font,
                    new Size(10000, 1000), flags).Width;
            }
        }
    }
}
