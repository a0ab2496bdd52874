using System;
using System.Drawing;
using System.Windows.Forms;

namespace DormeTec
{
    internal class SettingsForm : Form
    {
        public static readonly Color Dark = Color.FromArgb(33, 41, 48);
        public static readonly Color Orange = Color.FromArgb(236, 102, 8);

        public SettingsForm() { throw new NotSupportedException(); }
    }
}
