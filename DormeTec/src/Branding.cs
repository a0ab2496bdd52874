using System.Drawing;
using System.IO;
using System.Reflection;

namespace DormeTec
{
    // Ikona i obrazy z zasobow programu; brak zasobu daje null.
    internal static class Branding
    {
        public static Icon AppIcon(int width, int height)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
                return s == null ? null : new Icon(s, width, height);
        }

        public static Image Picture(string name)
        {
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            // Obraz czyta strumien przez caly czas zycia, wiec strumien zostaje otwarty.
            return s == null ? null : Image.FromStream(s);
        }
    }
}
