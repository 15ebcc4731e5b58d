/*
 * Main window that runs the bridge loop on a thread-pool task once it is shown, while the UI
 * thread only updates the status label and sets flags. Each turn reconnects the device if needed
 * and handles one queued job through Kopru; when no job is waiting, it shows the device status and
 * sleeps 2 seconds. kapaniyor and ara_basildi are volatile because the UI thread writes them while
 * Calis reads them.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LandeDor.Cihazlar;
using LandeDor.Sunucu;

namespace LandeDor.Formlar
{
    /// <summary>Ana pencere: cihazı bağlar, Evobulut'un işlerini sırayla yürütür.</summary>
    public class KopruForm : Form
    {
        private readonly Label lblDurum = new Label();
        private readonly Button btnAra = new Button();
        private IKasaCihazi cihaz;
        private volatile bool kapaniyor;
        private volatile bool ara_basildi;

        public KopruForm(Ayarlar ay, GirisForm.Oturum oturum)
        {
            Text = "Evobulut POS Köprüsü — " + oturum.Giris.Firma_Adi + " — " + oturum.Cihaz;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 140);
            Font = new Font("Segoe UI", 9.5F);

            lblDurum.SetBounds(16, 16, 388, 60);
            btnAra.Text = "Ara";
            btnAra.SetBounds(290, 92, 110, 32);
            Controls.AddRange(new Control[] { lblDurum, btnAra });

            btnAra.Click += (s, e) => ara_basildi = true;
            Shown += (s, e) => Task.Run(() => Calis(ay, oturum));
            FormClosing += (s, e) =>
            {
                kapaniyor = true;
                // Closing the socket makes a blocking device read on the worker fail, and the
                // catch in Calis then returns because kapaniyor is already set.
                if (cihaz != null) cihaz.Kapat();
            };
        }

        private void Goster(string metin)
        {
            // BeginInvoke marshals the update to the UI thread without making the worker wait for
            // it.
            BeginInvoke((Action)(() => lblDurum.Text = metin));
        }

        private void Calis(Ayarlar ay, GirisForm.Oturum oturum)
        {
            cihaz = CihazSecici.Bul(oturum.Cihaz.Marka, ay);
            var kopru = new Kopru(oturum.Istemci, cihaz);
            while (!kapaniyor)
            {
                try
                {
                    if (!cihaz.Bagli) cihaz.Baglan(oturum.Cihaz.Csn, () => kapaniyor, Goster);
                    ara_basildi = false;
                    // The callback shows each device message and reports whether Ara was pressed
                    // since this job began, which makes the driver send IPTAL.
                    if (!kopru.Is_Isle(m => { Goster(m); return ara_basildi; }))
                    {
                        Goster(cihaz.Nabiz() ? cihaz.Durum_Metni() : "Cihaz yanıt vermiyor.");
                        Thread.Sleep(2000);
                    }
                }
                catch (Exception ex)
                {
                    if (kapaniyor) return;
                    Goster("Hata: " + ex.Message);
                    Gunluk.Yaz("Hata: " + ex.Message);
                    Thread.Sleep(2000);
                }
            }
        }
    }
}
