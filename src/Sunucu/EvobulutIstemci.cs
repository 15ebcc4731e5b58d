/*
 * Talks JSON over HTTP to the server: Giris stores the key returned at login, and Istek sends it
 * in the Anahtar header of every later request. A null body makes a GET and any other body a POST,
 * and WebClient raises HTTP error statuses to the caller as WebException.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace LandeDor.Sunucu
{
    /// <summary>Evobulut sunucusunun HTTP istemcisi.</summary>
    public class EvobulutIstemci
    {
        private readonly string adres;
        private string anahtar = "";
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public EvobulutIstemci(string adres)
        {
            this.adres = adres;
        }

        private string Istek(string yol, string govde)
        {
            using (var wc = new WebClient { Encoding = Encoding.UTF8 })
            {
                wc.Headers["Anahtar"] = anahtar;
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                return govde == null ? wc.DownloadString(adres + yol) : wc.UploadString(adres + yol, govde);
            }
        }

        public GirisSonucu Giris(string kul, string sifre, string kod)
        {
            GirisSonucu g = json.Deserialize<GirisSonucu>(
                Istek("/api/giris", json.Serialize(new { Kullanici = kul, Sifre = sifre, Kod = kod })));
            // A response without a key resets it to empty, so a failed login also drops the key of
            // an earlier session.
            anahtar = g.Anahtar ?? "";
            return g;
        }

        public SatisIsi Is_Al(string csn)
        {
            string cevap = Istek("/api/is?csn=" + Uri.EscapeDataString(csn), null);
            // An empty or whitespace body means the queue has no job for this serial, and that is
            // returned as null.
            return cevap.Trim() == "" ? null : json.Deserialize<SatisIsi>(cevap);
        }

        public void Sonuc_Gonder(SatisSonucu sonuc)
        {
            Istek("/api/sonuc", json.Serialize(sonuc));
        }
    }

    public class GirisSonucu
    {
        public string Sonuc;
        public string Mesaj;
        public string Firma_Adi;
        public string Anahtar;
        public List<CihazBilgi> Cihazlar = new List<CihazBilgi>();
    }

    public class CihazBilgi
    {
        public string Csn;
        public string Marka;

        /// <summary>
        /// Joins brand and serial with a space, the form used in the window title.
        /// </summary>
        public override string ToString()
        {
            return Marka + " " + Csn;
        }
    }
}
