/*
 * Read-only report window whose text comes from the function given at construction. Actualizar
 * runs that function again each time it is called. ObtenerUltimosEnviosJson builds one such report
 * from today's archive folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ElraRa
{
    /// <summary>
    /// Ventana de reporte: muestra el texto que entrega la función recibida.
    /// </summary>
    public partial class FrmReporteVentana : Form
    {
        private readonly Func<string> _funcion;

        public FrmReporteVentana(Func<string> funcion)
        {
            InitializeComponent();
            _funcion = funcion;
        }

        public void Actualizar()
        {
            // Runs the function on the calling thread and replaces the whole text with its result.
            txtReporte.Text = _funcion();
        }

        /// <summary>
        /// Tabla de texto con los últimos 20 DTE_&lt;tipo&gt;_&lt;folio&gt;.json enviados hoy, el más
        /// reciente primero.
        /// </summary>
        public string ObtenerUltimosEnviosJson(string carpetaAlmacen)
        {
            // This is the same yyyy-MM-dd day folder that the JSON monitor moves accepted files
            // into.
            string carpetaHoy = Path.Combine(carpetaAlmacen, DateTime.Now.ToString("yyyy-MM-dd"));
            if (!Directory.Exists(carpetaHoy))
                return "No hay envíos de DTE hoy.\r\n";

            var files = new DirectoryInfo(carpetaHoy)
                .GetFiles("DTE_*.json")
                .OrderByDescending(f => f.LastWriteTime)
                .Take(20)
                .ToArray();

            if (files.Length == 0)
                return "No hay envíos de DTE hoy.\r\n";

            var sb = new StringBuilder();
            sb.AppendLine("FECHA".PadRight(18) + "ESTADO".PadRight(12) + "TIPO".PadRight(8) + "FOLIO");

            foreach (var f in files)
            {
                // For DTE_33_1500, splitting gives DTE, 33 and 1500, so part 1 is the type and
                // part 2 the folio. Names with fewer than three parts are skipped, but they still
                // count toward the 20 taken above.
                var parts = Path.GetFileNameWithoutExtension(f.Name).Split('_');
                if (parts.Length < 3)
                    continue;

                sb.AppendLine(f.LastWriteTime.ToString("dd-MM-yy HH:mm").PadRight(18) + "Procesado".PadRight(12) + parts[1].PadRight(8) + parts[2]);
            }

            return sb.ToString();
        }
    }
}
