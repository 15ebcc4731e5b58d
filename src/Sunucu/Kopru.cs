/*
 * Runs one server job per Is_Isle call. It first resends any result whose upload failed last time,
 * then fetches a job for the device serial, runs it as a sale or refund and uploads the result.
 * bekleyen stays set while an upload fails, so the next call retries it before taking a new job.
 */
using System;
using LandeDor.Cihazlar;

namespace LandeDor.Sunucu
{
    /// <summary>Evobulut'un kuyruktaki işini cihazda yürütür, sonucunu geri gönderir.</summary>
    public class Kopru
    {
        private readonly EvobulutIstemci istemci;
        private readonly IKasaCihazi cihaz;
        private SatisSonucu bekleyen;

        public Kopru(EvobulutIstemci istemci, IKasaCihazi cihaz)
        {
            this.istemci = istemci;
            this.cihaz = cihaz;
        }

        public bool Is_Isle(Func<string, bool> ara)
        {
            if (bekleyen != null) istemci.Sonuc_Gonder(bekleyen);
            bekleyen = null;
            SatisIsi is_ = istemci.Is_Al(cihaz.Seri_No());
            if (is_ == null) return false;
            SatisSonucu sonuc;
            try
            {
                sonuc = is_.Iade ? cihaz.Iade(is_, ara) : cihaz.Satis(is_, ara);
            }
            catch (Exception ex) when (ex is CihazHatasi || ex is CihazBaglantiKoptu)
            {
                // Device errors and lost links become a HATA result, so the server still learns
                // the outcome; other exceptions propagate to the caller.
                sonuc = new SatisSonucu { Odeme_Id = is_.Odeme_Id, Durum = SonucDurum.HATA, Mesaj = ex.Message };
            }
            bekleyen = sonuc;
            istemci.Sonuc_Gonder(sonuc);
            bekleyen = null;
            Gunluk.Yaz((is_.Iade ? "İade " : "Satış ") + is_.Odeme_Id + ": durum " + sonuc.Durum + " " + sonuc.Mesaj);
            return true;
        }
    }
}
