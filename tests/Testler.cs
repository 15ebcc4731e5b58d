/*
 * Runs the drivers and the server client against Python stub processes that Sap starts on free
 * local ports, and checks the settings store on disk. Kur and Isle chain a login, a device
 * connection, a queued job and one Kopru turn, then read back what the stub server received.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using LandeDor.Cihazlar;
using LandeDor.Cihazlar.Benzetim;
using LandeDor.Cihazlar.InposGmp3;
using LandeDor.Sunucu;
using Xunit;

namespace LandeDor.Tests
{
    public class Testler
    {
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        [Fact]
        public void Inpos_seriyi_denetler_satar_iade_eder_ara_ile_iptal_eder()
        {
            using (var pos = new Sap("inpos.py", "INP001"))
            {
                InposCihaz cihaz = new InposCihaz(new Ayarlar { Inpos_Adres = pos.Adres });
                // A wrong expected serial must throw CihazHatasi; the next call starts from
                // scratch because Baglan closes the old link first.
                Assert.Throws<CihazHatasi>(() => cihaz.Baglan("INP999", () => false, m => { }));
                cihaz.Baglan("INP001", () => false, m => { });
                SatisSonucu s = cihaz.Satis(Sap.Is("S1", false), m => false);
                Assert.Equal(SonucDurum.ONAYLANDI, s.Durum);
                Assert.Equal(new long[] { 1500, 2550 }, s.Odemeler.ConvertAll(o => o.Tutar));
                Assert.Equal("Iade", cihaz.Iade(Sap.Is("I1", true), m => false).Fis.Belge_Tur);

                int mesaj = 0;
                // The callback returns false for the first two messages and true for the third, so
                // the driver sends IPTAL once and the stub is expected to answer with a cancelled
                // result.
                s = cihaz.Satis(Sap.Is("S2", false), m => ++mesaj > 2);
                Assert.Equal(SonucDurum.IPTAL, s.Durum);
                Assert.True(cihaz.Nabiz());
                // SIGSTOP freezes the stub without closing the socket, so only the 10-second
                // receive timeout can end the heartbeat, and the 20-second wait bounds that.
                Process.Start("kill", "-STOP " + pos.Surec.Id).WaitForExit();
                Assert.True(Task.Run(() => Assert.Throws<CihazBaglantiKoptu>(() => cihaz.Nabiz())).Wait(20000));
            }
        }

        /// <summary>
        /// Static so that test callbacks can reach the client built in Kur.
        /// </summary>
        private static EvobulutIstemci istemci;

        private static Kopru Kur(Sap evo, IKasaCihazi cihaz)
        {
            istemci = new EvobulutIstemci("http://" + evo.Adres);
            istemci.Giris("ayse", "1234", "");
            cihaz.Baglan("INP001", () => false, m => { });
            return new Kopru(istemci, cihaz);
        }

        private static SatisSonucu Isle(Sap evo, Kopru kopru, SatisIsi is_, Func<string, bool> ara)
        {
            // Posting the job to the stub's queue endpoint places it in the queue for INP001
            // before Is_Isle polls.
            new WebClient().UploadString("http://" + evo.Adres + "/api/is?csn=INP001", json.Serialize(is_));
            Assert.True(kopru.Is_Isle(ara));
            return Sonuc(evo, is_.Odeme_Id);
        }

        private static SatisSonucu Sonuc(Sap evo, string odeme_id)
        {
            return json.Deserialize<SatisSonucu>(new WebClient().DownloadString("http://" + evo.Adres + "/api/sonuc?odeme_id=" + odeme_id));
        }

        [Fact]
        public void Kopru_kuyruk_bosken_bekler_satis_ve_iadeyi_yurutup_sonucu_gonderir()
        {
            using (var evo = new Sap("evobulut.py"))
            {
                Kopru kopru = Kur(evo, new BenzetimCihaz());
                // The callback logs in again with an empty password, replacing the client's key;
                // the result upload is then expected to fail with WebException, which leaves the
                // result pending inside Kopru.
                Assert.Throws<WebException>(() => Isle(evo, kopru, Sap.Is("S1", false), m => istemci.Giris("ayse", "", "") == null));
                istemci.Giris("ayse", "1234", "");
                // With the queue empty, this call only delivers the pending S1 result and returns
                // false, which the next lines confirm.
                Assert.False(kopru.Is_Isle(m => false));
                SatisSonucu s = Sonuc(evo, "S1");
                Assert.Equal(SonucDurum.ONAYLANDI, s.Durum);
                Assert.Equal(new[] { "nakit", "kart" }, s.Odemeler.ConvertAll(o => o.Tip));
                Assert.Equal("Fis", s.Fis.Belge_Tur);
                Assert.Equal("Iade", Isle(evo, kopru, Sap.Is("I1", true), m => false).Fis.Belge_Tur);
            }
        }

        [Fact]
        public void Kopru_cihaz_hatasini_HATA_sonucu_olarak_gonderir()
        {
            using (var evo = new Sap("evobulut.py"))
            {
                var pos = new Sap("inpos.py", "INP001");
                InposCihaz cihaz = new InposCihaz(new Ayarlar { Inpos_Adres = pos.Adres });
                Kopru kopru = Kur(evo, cihaz);
                // Killing the device stub after connecting makes the sale fail inside the driver,
                // which Kopru reports as HATA and which clears Bagli.
                pos.Dispose();
                Assert.Equal(SonucDurum.HATA, Isle(evo, kopru, Sap.Is("H2", false), m => false).Durum);
                Assert.False(cihaz.Bagli);
            }
        }

        [Fact]
        public void Yanlis_sifre_mesaj_anahtarsiz_istek_hata_verir()
        {
            using (var evo = new Sap("evobulut.py"))
            {
                GirisSonucu g = new EvobulutIstemci("http://" + evo.Adres).Giris("ali", "yanlis", "");
                Assert.Equal("HATA", g.Sonuc);
                Assert.Equal("Kullanıcı kodu ya da şifre yanlış.", g.Mesaj);
                // A client that never logged in sends an empty key, which the stub rejects.
                Assert.Throws<WebException>(() => new EvobulutIstemci("http://" + evo.Adres).Is_Al("INP001"));
            }
        }

        [Fact]
        public void Iki_adimli_kullanici_kodla_girer_cihaz_listesini_alir()
        {
            using (var evo = new Sap("evobulut.py"))
            {
                var istemci = new EvobulutIstemci("http://" + evo.Adres);
                // Without a code this user gets 2FA, and the same credentials with a code get OK.
                Assert.Equal("2FA", istemci.Giris("ali", "1234", "").Sonuc);
                Assert.Equal("OK", istemci.Giris("ali", "1234", "555111").Sonuc);
                Assert.Equal(new[] { "inpos INP001", "benzetim BNZ002", "hugin HGN003" },
                    istemci.Giris("ayse", "1234", "").Cihazlar.ConvertAll(c => c.ToString()));
            }
        }

        [Fact]
        public void Ayarlar_sifreyi_sifreli_saklar_ve_geri_yukler()
        {
            var ay = new Ayarlar { Inpos_Adres = "localhost:9100" };
            ay.Sifre_Sakla("gizli-1234");
            ay.Kaydet();
            Assert.DoesNotContain("gizli-1234", File.ReadAllText(Path.Combine(Ayarlar.Klasor, "ayarlar.xml")));

            Ayarlar yeni = Ayarlar.Yukle();
            Assert.Equal("gizli-1234", yeni.Sifre_Ac());
            Assert.Equal("localhost:9100", yeni.Inpos_Adres);
            // An empty password round-trips as empty without calling DPAPI.
            yeni.Sifre_Sakla("");
            Assert.Equal("", yeni.Sifre_Ac());
        }

        [Fact]
        public void CihazSecici_markaya_gore_surucu_verir()
        {
            var ay = new Ayarlar { Benzetim = true };
            Program.Gelistirici = false;
            // A padded, mixed-case brand still selects the TCP driver; an unsupported brand gets
            // no driver unless developer mode is on, and then Benzetim yields the simulator.
            Assert.IsType<InposCihaz>(CihazSecici.Bul(" Inpos ", ay));
            Assert.Null(CihazSecici.Bul("hugin", ay));
            Program.Gelistirici = true;
            Assert.IsType<BenzetimCihaz>(CihazSecici.Bul("hugin", ay));
        }
    }

    public class Sap : IDisposable
    {
        public readonly string Adres;
        public readonly Process Surec;

        static Sap()
        {
            // Runs once before the first Sap is used, and stub processes started afterwards
            // inherit this variable.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "landedor-test"));
        }

        public Sap(string betik, string arg = "")
        {
            // Binding to port 0 lets the OS pick a free port, which is released again and handed
            // to the stub script.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Adres = "127.0.0.1:" + port;
            Surec = Process.Start(new ProcessStartInfo("python3", "../../../../stubs/" + betik + " " + port + " " + arg)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false
            });
            // Polls with a TCP connect until the stub listens; the filter lets the 51st failure,
            // about 5 seconds in, escape as SocketException.
            for (int i = 0; ; i++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); return; }
                catch (SocketException) when (i < 50) { Thread.Sleep(100); }
            }
        }

        /// <summary>
        /// Every job has a 1500 cash part and a 2550 card part, the amounts the device test expects
        /// back.
        /// </summary>
        public static SatisIsi Is(string odeme_id, bool iade)
        {
            var is_ = new SatisIsi { Odeme_Id = odeme_id, Iade = iade };
            is_.Odemeler.Add(new OdemeParcasi { Tip = "nakit", Tutar = 1500 });
            is_.Odemeler.Add(new OdemeParcasi { Tip = "kredi", Tutar = 2550, Banka = 62, Banka_Adi = "Garanti" });
            return is_;
        }

        public void Dispose()
        {
            Surec.Kill();
            Surec.WaitForExit();
        }
    }
}
