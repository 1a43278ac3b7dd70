/*
 * Lets the user enter server, database, user and password and builds a connection string from
 * them. The string is saved encrypted in the log folder only after a test connection opens, and
 * then the form closes.
 */
using System;
using System.Windows.Forms;

namespace ElraRa
{
    /// <summary>
    /// Arma, valida y guarda cifrada la cadena de conexión a la base de datos global.
    /// </summary>
    public partial class FrmCadenaConexionGlobal : Form
    {
        public FrmCadenaConexionGlobal()
        {
            InitializeComponent();
        }

        private void BtnGuardar_Click(object sender, EventArgs e)
        {
            string cadena = new StringConnectionGenerator().GetEntityConnectionString(txtServidor.Text, txtBaseDatos.Text, txtUsuario.Text, txtContrasena.Text);

            // ValidarConexion logs the failure and returns false, so the form stays open for
            // corrections.
            if (!FuncGlobales.ValidarConexion(cadena))
            {
                MessageBox.Show("No se pudo conectar con la base de datos global. Revise los datos ingresados.", "ElraRa", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // A null token leaves the saved token file untouched, and a null folder means the log
            // folder.
            FuncGlobales.GuardarTokenYCadena(null, cadena, null);
            Helper.Elog("Cadena de conexión global guardada.", false);
            MessageBox.Show("Cadena de conexión guardada correctamente.", "ElraRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }
    }
}
