/*
 * Modal dialog that edits the server address, the device address and the simulation flag of the
 * shared Ayarlar object. Nothing changes until Kaydet is clicked, which copies the controls into
 * the object, writes ayarlar.xml and sets DialogResult to OK, closing a dialog shown with
 * ShowDialog. Closing the dialog any other way leaves the settings untouched.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LandeDor.Formlar
{
    /// <summary>Evobulut ve Inpos adreslerinin ayar penceresi.</summary>
    public class AyarForm : Form
    {
        public AyarForm(Ayarlar ay)
        {
            Text = "Ayarlar";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 170);
            Font = new Font("Segoe UI", 9.5F);

            var lblSunucu = new Label { Text = "Evobulut adresi" };
            lblSunucu.SetBounds(16, 16, 130, 20);
            var cmbSunucu = new ComboBox();
            cmbSunucu.SetBounds(150, 13, 250, 24);
            GirisForm.Adres_Kutusu(cmbSunucu, ay.Sunucu_Adres);

            var lblInpos = new Label { Text = "Inpos adresi" };
            lblInpos.SetBounds(16, 52, 130, 20);
            var txtInpos = new TextBox { Text = ay.Inpos_Adres };
            txtInpos.SetBounds(150, 49, 250, 24);

            var chkBenzetim = new CheckBox { Text = "Benzetim cihazı (donanımsız)", Checked = ay.Benzetim };
            chkBenzetim.SetBounds(150, 82, 250, 24);
            // While hidden, the box still holds the stored value, so saving keeps Benzetim as it
            // was.
            chkBenzetim.Visible = Program.Gelistirici;

            var btnKaydet = new Button { Text = "Kaydet" };
            btnKaydet.SetBounds(290, 122, 110, 32);

            Controls.AddRange(new Control[] { lblSunucu, cmbSunucu, lblInpos, txtInpos, chkBenzetim, btnKaydet });
            AcceptButton = btnKaydet;

            btnKaydet.Click += (s, e) =>
            {
                ay.Sunucu_Adres = cmbSunucu.Text.Trim().TrimEnd('/');
                ay.Inpos_Adres = txtInpos.Text.Trim();
                ay.Benzetim = chkBenzetim.Checked;
                ay.Kaydet();
                DialogResult = DialogResult.OK;
            };
        }
    }
}
