/*
 * Payment status window. _ProcesoFinalizado is false after loading and true after closing, and
 * while it is true any key press closes the window. KeyPreview lets the form see each key before
 * its controls do.
 */
using System;
using System.Windows.Forms;

namespace GardeLix
{
    internal partial class frmPago : Form
    {
        public bool _ProcesoFinalizado;
        public frmPago()
        {
            this.InitializeComponent();
        }

        private void frmPago_Load(object sender, EventArgs e)
        {
            _ProcesoFinalizado = false;
        }

        private void tmrStatus_Tick(object sender, EventArgs e)
        {

        }

        private void frmPago_KeyDown(object sender, KeyEventArgs e)
        {
            if (_ProcesoFinalizado)
                Close();
        }

        private void frmPago_FormClosed(object sender, FormClosedEventArgs e)
        {
            _ProcesoFinalizado = true;
        }
    }
}
