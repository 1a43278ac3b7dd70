/*
 * Takes a pasted token and unwraps it when TryFormatRawTokenV2 accepts it. It then checks the
 * token as a JWT and saves only that token, encrypted.
 */
using System;
using System.Windows.Forms;
using ElraRa.Util;

namespace ElraRa
{
    /// <summary>
    /// Recibe el token pegado, solo o como {"bearer_token":"..."}, lo valida y lo guarda cifrado.
    /// </summary>
    public partial class FrmObtenerToken : Form
    {
        public FrmObtenerToken()
        {
            InitializeComponent();
        }

        private void BtnGuardar_Click(object sender, EventArgs e)
        {
            string token = txtToken.Text.Trim();
            // If the conversion fails, the trimmed text is kept as typed, so a bare token still
            // reaches validation.
            if (ObusTokenV2Converter.TryFormatRawTokenV2(token, out string tokenLimpio))
                token = tokenLimpio;

            if (!FuncGlobales.EsTokenJwtValido(token))
            {
                MessageBox.Show("El token ingresado no es válido.", "ElraRa", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // A null string leaves the saved connection string file as it was.
            FuncGlobales.GuardarTokenYCadena(token, null, null);
            Helper.Elog("Token guardado.", false);
            MessageBox.Show("Token guardado correctamente.", "ElraRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }
    }
}
