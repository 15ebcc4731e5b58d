/*
 * Maps a POS brand name to a driver instance, or to null when the brand has no driver.
 */
using LandeDor.Cihazlar.Benzetim;
using LandeDor.Cihazlar.InposGmp3;

namespace LandeDor.Cihazlar
{
    /// <summary>POS markasına göre uygun sürücüyü verir.</summary>
    public static class CihazSecici
    {
        public static IKasaCihazi Bul(string marka, Ayarlar ay)
        {
            // Simulation needs both the setting and developer mode and then ignores the brand;
            // otherwise a null brand becomes empty and " InPos " still matches.
            if (ay.Benzetim && Program.Gelistirici) return new BenzetimCihaz();
            string m = (marka ?? "").Trim().ToLowerInvariant();
            if (m == "inpos") return new InposCihaz(ay);
            return null;
        }
    }
}
