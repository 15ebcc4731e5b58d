/*
 * Login dialog that signs in through EvobulutIstemci and then settles on one POS device, returning
 * both in Sonuc. Giris_Tikla runs in two phases that share the giris field. The first click logs
 * in, possibly after a second-factor round, and then either finishes at once or shows a device
 * list. Once that list is visible, the next click only passes the chosen device to Bitir. At
 * startup with remembered credentials, Shown runs the same path with otomatik set.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using LandeDor.Cihazlar;
using LandeDor.Sunucu;

namespace LandeDor.Formlar
{
    public class GirisForm : Form
    {
        /// <summary>
        /// Sonuc stays null unless Bitir accepts a device and closes the form with DialogResult.OK.
        /// </summary>
        public class Oturum
        {
            public EvobulutIstemci Istemci;
            public GirisSonucu Giris;
            public CihazBilgi Cihaz;
        }

        public Oturum Sonuc;

        private readonly Ayarlar ay;
        private EvobulutIstemci istemci;
        private GirisSonucu giris;
        /// <summary>
        /// True only during the Shown handler's automatic login; it lets a still-offered saved
        /// device skip the device list.
        /// </summary>
        private bool otomatik;

        private readonly ComboBox cmbSunucu = new ComboBox();
        private readonly TextBox txtKullanici = new TextBox();
        private readonly TextBox txtSifre = new TextBox();
        private readonly CheckBox chkHatirla = new CheckBox();
        private readonly Label lblKod = new Label();
        private readonly TextBox txtKod = new TextBox();
        private readonly Label lblCihaz = new Label();
        private readonly ComboBox cmbCihaz = new ComboBox();
        private readonly Button btnGiris = new Button();
        private readonly LinkLabel lnkAyarlar = new LinkLabel();
        private readonly Label lblDurum = new Label();

        /// <summary>
        /// With acilis true and the remember setting on, the form tries to log in by itself as soon
        /// as it is shown.
        /// </summary>
        public GirisForm(Ayarlar ayarlar, bool acilis = false)
        {
            ay = ayarlar;

            Text = "Evobulut POS Köprüsü — Giriş";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 356);
            Font = new Font("Segoe UI", 9.5F);

            int y = 16;
            Etiket("Evobulut adresi", y);
            cmbSunucu.SetBounds(150, y - 3, 250, 24); y += 36;
            Adres_Kutusu(cmbSunucu, ay.Sunucu_Adres);

            Etiket("Kullanıcı kodu", y);
            txtKullanici.SetBounds(150, y - 3, 250, 24); y += 36;
            txtKullanici.Text = ay.Son_Kullanici;

            Etiket("Şifre", y);
            txtSifre.SetBounds(150, y - 3, 250, 24); y += 36;
            txtSifre.UseSystemPasswordChar = true;

            chkHatirla.Text = "Beni hatırla (açılışta kendiliğinden giriş)";
            chkHatirla.SetBounds(150, y - 6, 260, 24);
            y += 26;
            chkHatirla.Checked = ay.Beni_Hatirla;

            lblKod.Text = "Doğrulama kodu";
            lblKod.SetBounds(16, y, 130, 20);
            txtKod.SetBounds(150, y - 3, 120, 24);
            // The code and device rows keep their layout space but stay hidden until the server
            // asks for a code or returns several devices.
            lblKod.Visible = txtKod.Visible = false;
            y += 36;

            lblCihaz.Text = "POS cihazı";
            lblCihaz.SetBounds(16, y, 130, 20);
            cmbCihaz.SetBounds(150, y - 3, 250, 24);
            cmbCihaz.DropDownStyle = ComboBoxStyle.DropDownList;
            lblCihaz.Visible = cmbCihaz.Visible = false;
            y += 40;

            btnGiris.Text = "Giriş";
            btnGiris.SetBounds(290, y, 110, 32);
            lnkAyarlar.Text = "Ayarlar";
            lnkAyarlar.SetBounds(16, y + 7, 100, 20);
            y += 44;

            lblDurum.SetBounds(16, y, 388, 50);
            lblDurum.ForeColor = Color.DarkRed;

            Controls.AddRange(new Control[]
            {
                cmbSunucu, txtKullanici, txtSifre, chkHatirla, lblKod, txtKod,
                lblCihaz, cmbCihaz, btnGiris, lnkAyarlar, lblDurum
            });

            AcceptButton = btnGiris;

            btnGiris.Click += async (s, e) => await Giris_Tikla();

            lnkAyarlar.LinkClicked += (s, e) =>
            {
                using (var a = new AyarForm(ay))
                {
                    a.ShowDialog(this);
                    // Refilled after the settings dialog, so an address changed there shows up
                    // here.
                    Adres_Kutusu(cmbSunucu, ay.Sunucu_Adres);
                }
            };

            Shown += async (s, e) =>
            {
                if (txtKullanici.Text != "") txtSifre.Focus();
                // A stored password is read only at startup with remember on; an empty result
                // skips automatic login.
                string kayitli = acilis && ay.Beni_Hatirla ? ay.Sifre_Ac() : "";
                if (kayitli != "" && txtKullanici.Text != "")
                {
                    txtSifre.Text = kayitli;
                    otomatik = true;
                    // The finally resets otomatik even if the login throws, so later manual clicks
                    // never take the automatic shortcut.
                    try { await Giris_Tikla(); }
                    finally { otomatik = false; }
                }
            };
        }

        /// <summary>
        /// Only developer mode keeps the passed address in an editable box with a second choice;
        /// otherwise the box is locked to the first entry and the address argument is ignored.
        /// </summary>
        internal static void Adres_Kutusu(ComboBox cmb, string adres)
        {
            cmb.Items.Clear();
            cmb.Items.Add("https://web.merkez.example");
            if (Program.Gelistirici)
            {
                cmb.Items.Add("https://test.merkez.example");
                cmb.Text = adres;
            }
            else
            {
                cmb.DropDownStyle = ComboBoxStyle.DropDownList;
                cmb.SelectedIndex = 0;
            }
        }

        private void Etiket(string metin, int y)
        {
            var l = new Label { Text = metin };
            l.SetBounds(16, y, 130, 20);
            Controls.Add(l);
        }

        private async Task Giris_Tikla()
        {
            lblDurum.Text = "";

            // Second phase: login already succeeded and the device list is showing, so this click
            // only confirms the selection.
            if (giris != null && cmbCihaz.Visible)
            {
                Bitir(cmbCihaz.SelectedItem as CihazBilgi);
                return;
            }

            // TrimEnd removes every trailing slash. The password is deliberately left untrimmed,
            // and the code may be empty.
            string adres = cmbSunucu.Text.Trim().TrimEnd('/');
            string kul = txtKullanici.Text.Trim();
            string sifre = txtSifre.Text;
            string kod = txtKod.Text.Trim();

            if (adres == "" || kul == "" || sifre == "")
            {
                lblDurum.Text = "Adres, kullanıcı kodu ve şifre gerekli.";
                return;
            }

            Kilitle(true);
            lblDurum.ForeColor = Color.DimGray;
            lblDurum.Text = "Giriş yapılıyor...";

            try
            {
                istemci = new EvobulutIstemci(adres);
                // The blocking login runs on a pool thread so the window stays responsive; the
                // await resumes on the UI thread before controls are touched.
                GirisSonucu sonuc = await Task.Run(() => istemci.Giris(kul, sifre, kod));
                lblDurum.ForeColor = Color.DarkRed;

                // The finally block clears the password only while the code box is hidden, so the
                // typed password is kept here and the next click resends it with the code.
                if (sonuc.Sonuc == "2FA")
                {
                    lblKod.Visible = txtKod.Visible = true;
                    lblDurum.Text = sonuc.Mesaj;
                    txtKod.Focus();
                    return;
                }
                if (sonuc.Sonuc != "OK")
                {
                    lblDurum.Text = sonuc.Mesaj;
                    return;
                }

                // Setting giris is what routes a later click into the device-confirmation branch.
                giris = sonuc;

                ay.Sunucu_Adres = adres;
                ay.Son_Kullanici = kul;
                ay.Beni_Hatirla = chkHatirla.Checked;
                ay.Sifre_Sakla(chkHatirla.Checked ? sifre : "");
                // Settings are saved before any device is chosen, so they persist even if the
                // device step is never completed.
                ay.Kaydet();
                Gunluk.Yaz("Giriş: " + kul + " (" + sonuc.Firma_Adi + ") " + adres);

                // With exactly one device there is nothing to choose, so the dialog finishes even
                // on a manual login.
                if (sonuc.Cihazlar.Count == 1)
                {
                    Bitir(sonuc.Cihazlar[0]);
                    return;
                }

                // otomatik girişte kaydedilmiş cihaz hâlâ bağlıysa doğrudan aç
                CihazBilgi kayitli = sonuc.Cihazlar.Find(c => c.Csn == ay.Son_Cihaz);
                if (otomatik && kayitli != null) { Bitir(kayitli); return; }

                cmbCihaz.Items.Clear();
                foreach (CihazBilgi c in sonuc.Cihazlar) cmbCihaz.Items.Add(c);
                // If the saved device is absent, FindIndex gives -1 and Math.Max turns it into 0,
                // selecting the first device.
                cmbCihaz.SelectedIndex = Math.Max(0, sonuc.Cihazlar.FindIndex(c => c.Csn == ay.Son_Cihaz));
                lblCihaz.Visible = cmbCihaz.Visible = true;
                txtKullanici.Enabled = txtSifre.Enabled = cmbSunucu.Enabled = txtKod.Enabled = chkHatirla.Enabled = false;
                btnGiris.Text = "Bağlan";
                lblDurum.ForeColor = Color.DimGray;
                lblDurum.Text = "Bu kasaya bağlı POS cihazını seçin.";
            }
            catch (Exception ex)
            {
                lblDurum.ForeColor = Color.DarkRed;
                lblDurum.Text = "Evobulut'a ulaşılamadı: " + ex.Message;
                Gunluk.Yaz("Giriş hatası: " + ex.Message);
            }
            finally
            {
                Kilitle(false);
                // The password box is emptied after every attempt except one waiting for a
                // verification code.
                if (!txtKod.Visible) txtSifre.Text = "";
            }
        }

        /// <summary>
        /// Accepts a device only if CihazSecici.Bul yields a driver for its brand; a null device or
        /// an unsupported brand keeps the form open with a message.
        /// </summary>
        private void Bitir(CihazBilgi c)
        {
            if (c == null) { lblDurum.Text = "Cihaz seçin."; return; }
            if (CihazSecici.Bul(c.Marka, ay) == null)
            {
                lblDurum.ForeColor = Color.DarkRed;
                lblDurum.Text = "'" + c.Marka + "' markası bu köprü sürümünde desteklenmiyor.";
                return;
            }
            // Storing c.Csn lets the next automatic login find this device in the returned list.
            ay.Son_Cihaz = c.Csn;
            ay.Kaydet();
            Sonuc = new Oturum { Istemci = istemci, Giris = giris, Cihaz = c };
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Only the login button is disabled during a request; the input fields stay editable.
        /// </summary>
        private void Kilitle(bool k)
        {
            btnGiris.Enabled = !k;
            UseWaitCursor = k;
        }
    }
}
