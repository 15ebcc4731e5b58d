/*
 * Holds the bridge's settings as public fields that XmlSerializer writes to and reads from
 * ayarlar.xml in a per-user ApplicationData folder, and Gunluk appends to gunluk.txt in the same
 * folder. The password is never held in plain text: Sifre_Sakla stores it as Base64 of
 * DPAPI-protected UTF-8 bytes, and Sifre_Ac reverses that.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace LandeDor
{
    /// <summary>Köprünün ayarları; ayarlar.xml'de saklanır.</summary>
    public class Ayarlar
    {
        /// <summary>
        /// Fields missing from an older file keep these initial values, because XmlSerializer
        /// builds the object with the parameterless constructor before filling it.
        /// </summary>
        public string Sunucu_Adres = "https://web.merkez.example";
        public string Son_Kullanici = "";
        public bool Beni_Hatirla;
        public string Son_Cihaz = "";
        public bool Benzetim;
        /// <summary>
        /// Expected as host:port, because Baglan splits it on ':'.
        /// </summary>
        public string Inpos_Adres = "";
        public string Sifre = "";

        public static string Klasor
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LandeDor"); }
        }

        private static string Dosya { get { return Path.Combine(Klasor, "ayarlar.xml"); } }

        public static Ayarlar Yukle()
        {
            if (!File.Exists(Dosya)) return new Ayarlar();
            using (var s = File.OpenRead(Dosya))
                return (Ayarlar)new XmlSerializer(typeof(Ayarlar)).Deserialize(s);
        }

        public void Kaydet()
        {
            Directory.CreateDirectory(Klasor);
            using (var s = File.Create(Dosya))
                new XmlSerializer(typeof(Ayarlar)).Serialize(s, this);
        }

        public void Sifre_Sakla(string s)
        {
            // An empty password stays empty instead of being encrypted, which is how Sifre_Ac
            // tells that none is set; CurrentUser scope means only the same Windows user can
            // decrypt it.
            Sifre = s == "" ? "" : Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.CurrentUser));
        }

        public string Sifre_Ac()
        {
            return Sifre == "" ? "" : Encoding.UTF8.GetString(
                ProtectedData.Unprotect(Convert.FromBase64String(Sifre), null, DataProtectionScope.CurrentUser));
        }
    }

    /// <summary>ayarlar.xml'in yanındaki gunluk.txt'ye zaman damgalı satır ekler.</summary>
    public static class Gunluk
    {
        public static void Yaz(string metin)
        {
            Directory.CreateDirectory(Ayarlar.Klasor);
            File.AppendAllText(Path.Combine(Ayarlar.Klasor, "gunluk.txt"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + metin + Environment.NewLine);
        }
    }
}
