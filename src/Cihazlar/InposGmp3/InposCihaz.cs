/*
 * Drives a cash-register device over a line-based TCP protocol in which every command is one text
 * line ending in \n and every reply is one line. Baglan must succeed before the other calls, since
 * it opens the socket, reader and writer and reads the device serial. Sor is the single
 * request-reply step that every command goes through, and it clears bagli whenever the link drops
 * so the caller knows to reconnect.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using LandeDor.Sunucu;

namespace LandeDor.Cihazlar.InposGmp3
{
    /// <summary>Inpos GMP3 ÖKC sürücüsü: cihazla TCP üzerinden satır satır konuşur.</summary>
    public class InposCihaz : IKasaCihazi
    {
        private readonly Ayarlar ay;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private TcpClient tcp;
        private StreamReader oku;
        private StreamWriter yaz;
        private string seri = "";
        private bool bagli;

        public InposCihaz(Ayarlar ay)
        {
            this.ay = ay;
        }

        public string Marka { get { return "inpos"; } }
        public bool Bagli { get { return bagli; } }

        public void Baglan(string csn, Func<bool> durdur, Action<string> durum)
        {
            // Retries every 2 seconds until a SERI reply arrives, and any failure, including a
            // malformed address or a dropped link, is only reported through durum. A serial
            // mismatch is thrown after the loop, so it is not retried.
            while (true)
            {
                if (durdur()) throw new CihazBaglantiKoptu("Bağlanma durduruldu.");
                try
                {
                    durum("Inpos cihazına bağlanılıyor: " + ay.Inpos_Adres);
                    Kapat();
                    string[] hp = ay.Inpos_Adres.Split(':');
                    // With ReceiveTimeout at 10000 ms, a read that gets no line within about 10
                    // seconds fails with IOException, which Sor turns into CihazBaglantiKoptu.
                    tcp = new TcpClient(hp[0], int.Parse(hp[1])) { ReceiveTimeout = 10000 };
                    var akis = tcp.GetStream();
                    oku = new StreamReader(akis);
                    yaz = new StreamWriter(akis) { AutoFlush = true, NewLine = "\n" };
                    seri = Sor("SERI");
                    break;
                }
                catch (Exception ex)
                {
                    durum("Inpos cihazına ulaşılamadı: " + ex.Message);
                    Thread.Sleep(2000);
                }
            }
            if (seri != csn)
            {
                Kapat();
                throw new CihazHatasi("Cihazın seri numarası " + seri + ", beklenen " + csn + ".");
            }
            bagli = true;
        }

        private string Sor(string komut)
        {
            try
            {
                // A null command sends nothing and only waits for the next line; a null line means
                // the peer closed the stream.
                if (komut != null) yaz.WriteLine(komut);
                string satir = oku.ReadLine();
                if (satir != null) return satir;
            }
            catch (IOException) { }
            bagli = false;
            throw new CihazBaglantiKoptu("Inpos cihazıyla bağlantı koptu.");
        }

        public string Seri_No() { return seri; }
        public bool Nabiz() { return Sor("NABIZ") == "OK"; }
        public string Durum_Metni() { return Sor("DURUM"); }

        public SatisSonucu Satis(SatisIsi is_, Func<string, bool> ara) { return Isle("SATIS ", is_, ara); }
        public SatisSonucu Iade(SatisIsi is_, Func<string, bool> ara) { return Isle("IADE ", is_, ara); }

        private SatisSonucu Isle(string komut, SatisIsi is_, Func<string, bool> ara)
        {
            string satir = Sor(komut + json.Serialize(is_));
            bool iptal = false;
            while (satir.StartsWith("MESAJ "))
            {
                // ara is evaluated first, so every message is shown, but IPTAL is sent at most
                // once: if ara returns false, false, true, false, the commands are null, null,
                // IPTAL, null.
                bool gonder = ara(satir.Substring(6)) && !iptal;
                iptal |= gonder;
                satir = Sor(gonder ? "IPTAL" : null);
            }
            if (satir.StartsWith("HATA ")) throw new CihazHatasi(satir.Substring(5));
            return json.Deserialize<SatisSonucu>(satir);
        }

        public void Kapat()
        {
            bagli = false;
            if (tcp != null) tcp.Close();
        }
    }
}
