using System;
using LandeDor.Sunucu;

namespace LandeDor.Cihazlar
{
    /// <summary>
    /// Sunucunun donanımla konuştuğu ortak arayüz; her cihaz sürücüsü bunu uygular.
    /// </summary>
    public interface IKasaCihazi
    {
        /// <summary>Sürücünün marka adı, ör. "benzetim".</summary>
        string Marka { get; }
        bool Bagli { get; }
        /// <summary>durum: bağlanma sırasında gösterilecek durum metni için.</summary>
        void Baglan(string csn, Func<bool> durdur, Action<string> durum);
        string Seri_No();
        bool Nabiz();
        string Durum_Metni();
        SatisSonucu Satis(SatisIsi is_, Func<string, bool> ara);
        SatisSonucu Iade(SatisIsi is_, Func<string, bool> ara);
        void Kapat();
    }
}

namespace LandeDor.Sunucu
{
    /// <summary>Satış sonucunun durum kodları.</summary>
    public static class SonucDurum
    {
        /// <summary>
        /// Being const, these values are compiled into every calling assembly, so changing one
        /// requires rebuilding all code that compares against it.
        /// </summary>
        public const int ONAYLANDI = 4;
        public const int IPTAL = 7;
        public const int HATA = 9;
    }
}
