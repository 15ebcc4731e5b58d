/*
 * Reads the /gelistirici switch, loads the settings and shows the login dialog. The main window
 * runs only if login ends with OK, and both forms share the same Ayarlar instance.
 */
using System;
using System.Windows.Forms;
using LandeDor.Formlar;

namespace LandeDor
{
    /// <summary>Köprünün açılışı: giriş, ardından ana pencere.</summary>
    public static class Program
    {
        public static bool Gelistirici;

        [STAThread]
        public static void Main(string[] args)
        {
            Gelistirici = Array.IndexOf(args, "/gelistirici") >= 0;
            Application.EnableVisualStyles();
            Ayarlar ay = Ayarlar.Yukle();
            var giris = new GirisForm(ay, true);
            if (giris.ShowDialog() == DialogResult.OK)
                Application.Run(new KopruForm(ay, giris.Sonuc));
        }
    }
}
