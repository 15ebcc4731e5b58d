/*
 * Simulates a POS device without hardware through the IKasaCihazi interface. Baglan stores the
 * trimmed serial, reports a status and sets the connected flag after a short pause; Bagli and
 * Nabiz reflect that flag until Kapat clears it. Satis and Iade wait in one-second steps and call
 * ara with a prompt at each step, returning a cancelled result as soon as it returns true.
 * Otherwise they copy the payment parts into the result and attach a receipt numbered from a
 * shared counter.
 */
using System;
using System.Threading;
using LandeDor.Sunucu;

namespace LandeDor.Cihazlar.Benzetim
{
    /// <summary>
    /// Donanımsız geliştirme/test sürücüsü. Bir POS cihazını taklit eder: verilen seri
    /// numarasına "bağlanır", ödeme parçalarını sırayla "alır" (kullanıcı Ara'ya basarsa
    /// satış iptal edilir) ve sahte bir fiş bilgisi üretir; iade işlemi de mümkündür.
    /// </summary>
    public class BenzetimCihaz : IKasaCihazi
    {
        public string Marka { get { return "benzetim"; } }
        public bool Bagli { get { return bagli; } }
        private bool bagli;
        private string csn = "";
        /// <summary>
        /// This is static, so receipt numbers keep rising across all instances and across both
        /// sales and refunds. Interlocked.Increment makes the first receipt 1 and stops concurrent
        /// calls from getting the same number.
        /// </summary>
        private static int fis_no;

        public void Baglan(string seri, Func<bool> durdur, Action<string> durum)
        {
            // A null serial becomes an empty string, so Seri_No never returns null.
            csn = (seri ?? "").Trim();
            durum("Benzetim cihazı bağlanıyor...");
            Thread.Sleep(500);
            bagli = true;
        }

        public string Seri_No() { return csn; }
        public bool Nabiz() { return bagli; }
        public string Durum_Metni() { return "Benzetim — ana menü"; }

        public void Kapat() { bagli = false; }

        public SatisSonucu Iade(SatisIsi is_, Func<string, bool> ara)
        {
            const int ADIM_MS = 1000;
            for (int i = 0; i < 3; i++)
            {
                if (ara("İade belgesi basılıyor (benzetim)."))
                    return SatisSonucu.Iptal(is_.Odeme_Id, "İade POS cihazında iptal edildi.");
                Thread.Sleep(ADIM_MS);
            }
            // The extra two-second bank step runs only when at least one part is not cash.
            if (is_.Odemeler.Exists(o => o.Tip != "nakit"))
            {
                ara("Kart iadesi banka uygulamasında yapılıyor (benzetim).");
                Thread.Sleep(ADIM_MS * 2);
            }
            SatisSonucu son = new SatisSonucu();
            son.Odeme_Id = is_.Odeme_Id;
            son.Durum = SonucDurum.ONAYLANDI;
            foreach (OdemeParcasi od in is_.Odemeler)
                son.Odemeler.Add(new CihazOdeme
                {
                    Tip = od.Tip,
                    Tutar = od.Tutar,
                    Banka_Kod = od.Banka > 0 ? od.Banka.ToString() : "",
                    Banka_Adi = od.Banka_Adi ?? ""
                });
            son.Fis = new FisBilgi
            {
                Fis_No = Interlocked.Increment(ref fis_no).ToString(),
                Z_No = "1",
                Tarih = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"),
                Belge_Tur = "Iade"
            };
            return son;
        }

        /// <summary>
        /// Parçalar sırayla işlenir; bir parça beklenirken Ara'ya basılırsa satışın tamamı
        /// iptal edilir. Hepsi alınınca fiş bilgisi üretilir.
        /// </summary>
        public SatisSonucu Satis(SatisIsi is_, Func<string, bool> ara)
        {
            SatisSonucu sonuc = new SatisSonucu();
            sonuc.Odeme_Id = is_.Odeme_Id;
            sonuc.Durum = SonucDurum.ONAYLANDI;
            int sira = 0;
            const int ADIM_MS = 1000;
            foreach (OdemeParcasi od in is_.Odemeler)
            {
                sira++;
                // Tutar is divided by 100 for display. For example, the first of two card parts
                // with a Tutar of 12550 shows as "1/2: 125.50 TL kart", with separators taken from
                // the current culture.
                string etiket = sira + "/" + is_.Odemeler.Count +
                    ": " + (od.Tutar / 100.0).ToString("N2") + " TL " + od.Tip;
                for (int i = 0; i < 3; i++)
                {
                    if (ara(etiket + (od.Tip == "nakit" ? " alınıyor (benzetim)." : " — kart bekleniyor (benzetim).")))
                        return SatisSonucu.Iptal(is_.Odeme_Id, "Satış POS cihazında iptal edildi, sepet korundu.");
                    Thread.Sleep(ADIM_MS);
                }
                sonuc.Odemeler.Add(new CihazOdeme
                {
                    Tip = od.Tip == "nakit" ? "nakit" : "kart",
                    Tutar = od.Tutar,
                    Banka_Kod = od.Tip == "nakit" ? "" : od.Banka.ToString(),
                    Banka_Adi = od.Tip == "nakit" ? "" : "Benzetim Bankası"
                });
            }
            sonuc.Fis = new FisBilgi
            {
                Fis_No = Interlocked.Increment(ref fis_no).ToString(),
                Z_No = "1",
                Eku_No = "1",
                Tarih = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"),
                Belge_Tur = is_.Belge != null ? is_.Belge.Tip : "Fis"
            };
            return sonuc;
        }
    }
}
