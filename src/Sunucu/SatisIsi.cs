/*
 * Data objects that JavaScriptSerializer maps field by field to JSON. SatisIsi travels from the
 * server to the device, and SatisSonucu travels back from the device to the server.
 */
using System.Collections.Generic;

namespace LandeDor.Sunucu
{
    /// <summary>Evobulut'un cihaza gönderdiği satış ya da iade işi.</summary>
    public class SatisIsi
    {
        public string Odeme_Id;
        public bool Iade;
        public List<OdemeParcasi> Odemeler = new List<OdemeParcasi>();
        public BelgeBilgi Belge;
    }

    public class OdemeParcasi
    {
        public string Tip;
        public long Tutar;
        public int Banka;
        public string Banka_Adi;
    }

    public class BelgeBilgi
    {
        public string Tip;
    }

    public class SatisSonucu
    {
        public string Odeme_Id;
        /// <summary>
        /// Holds one of the SonucDurum values, such as ONAYLANDI, IPTAL or HATA.
        /// </summary>
        public int Durum;
        public string Mesaj;
        public List<CihazOdeme> Odemeler = new List<CihazOdeme>();
        public FisBilgi Fis;

        public static SatisSonucu Iptal(string odeme_id, string mesaj)
        {
            // A cancellation carries only the id, status and message, so Odemeler stays empty and
            // Fis stays null.
            return new SatisSonucu { Odeme_Id = odeme_id, Durum = SonucDurum.IPTAL, Mesaj = mesaj };
        }
    }

    public class CihazOdeme
    {
        public string Tip;
        public long Tutar;
        public string Banka_Kod;
        public string Banka_Adi;
    }

    public class FisBilgi
    {
        public string Fis_No;
        public string Z_No;
        public string Eku_No;
        public string Tarih;
        public string Belge_Tur;
    }
}
