using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace GardeLix
{
    /// <summary>
    /// Diálogo que ComSerial abre cuando no logra conectar: muestra los puertos serie del equipo y
    /// devuelve en _Puerto el elegido (entra con el último usado).
    /// </summary>
    internal partial class frmPuerto : Form
    {
        public string _Puerto;

        public frmPuerto()
        {
            this.InitializeComponent();
        }

        private void frmPuerto_Load(object sender, EventArgs e)
        {
            cmbPuerto.Items.AddRange(SerialPort.GetPortNames());
            cmbPuerto.Text = _Puerto;
        }

        private void btnAceptar_Click(object sender, EventArgs e)
        {
            _Puerto = cmbPuerto.Text;
            Close();
        }
    }
}
