/*
 * Tests use the shared main menu from Entorno to check the status report's counts and the
 * named-pipe commands. Files are created in the offline folders under Entorno's working directory.
 * Pending files are removed in finally blocks so later checks start from an empty pending folder.
 * Each pipe call opens a new connection, writes one line and reads until the server closes.
 */
using System;
using System.IO;
using System.IO.Pipes;
using MiviLor;
using Xunit;

namespace ElraRa.Tests
{
    /// <summary>
    /// El reporte de estado y los comandos del pipe, con el menú principal corriendo.
    /// </summary>
    public class ReporteYPipeTests
    {
        /// <summary>
        /// Bajo Mono el servidor, que crea una instancia de pipe por conexión, puede cortar la conexión
        /// que llega mientras cambia de instancia: entonces se vuelve a preguntar.
        /// </summary>
        static string Pipe(string comando, int intentos = 3)
        {
            // Only IOException is retried, with at most intentos attempts in total; with the
            // default of 3 the third failure propagates.
            try
            {
                using (var pipe = new NamedPipeClientStream(".", OfflineDteConstantes.NameServer, PipeDirection.InOut))
                {
                    pipe.Connect(10000);
                    // AutoFlush sends the command right away. The writer is not disposed, so the
                    // pipe stays open for reading the reply.
                    new StreamWriter(pipe) { AutoFlush = true }.WriteLine(comando);
                    // ReadToEnd returns when the server closes the connection; Trim drops the
                    // trailing newline.
                    return new StreamReader(pipe).ReadToEnd().Trim();
                }
            }
            catch (IOException) when (intentos > 1)
            {
                return Pipe(comando, intentos - 1);
            }
        }

        [Fact]
        public void ReporteJsonCuentaPendientesFallidosYEnviados()
        {
            var formulario = Entorno.Formulario;
            string hoy = DateTime.Now.ToString("yyyy-MM-dd");
            string pendiente = Path.Combine(Entorno.Ruta(@"C:\PeldarexDTE\Offline\4_Json"), "DTE_33_700.json");
            string fallido = Path.Combine(Entorno.Ruta(@"C:\PeldarexDTE\Offline\6_JsonAlmacenErrores"), hoy, "DTE_33_701.json");
            // The failed and sent files go into today's dated subfolders, where the report looks.
            string enviado = Path.Combine(Entorno.Ruta(@"C:\PeldarexDTE\Offline\5_JsonAlmacen"), hoy, "DTE_39_702.json");
            foreach (string archivo in new[] { pendiente, fallido, enviado })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(archivo));
                File.WriteAllText(archivo, "{}");
            }

            try
            {
                string reporte = formulario.FuncGetReportV2();

                // The exact count of 1 holds only if no other file is left in the pending or error
                // folders.
                Assert.Contains("2. DTE por enviar:                1", reporte);
                Assert.Contains("4. DTE con problemas de envío:    1", reporte);
                // Type 39 and folio 702 come from the file name DTE_39_702.json; any whitespace
                // may separate the columns.
                Assert.Matches(@"Procesado\s+39\s+702", reporte);
            }
            finally
            {
                File.Delete(pendiente);
            }
        }

        [Fact]
        public void PipeRespondeEstadoYEncolados24h()
        {
            var formulario = Entorno.Formulario;
            string antiguo = Path.Combine(Entorno.Ruta(@"C:\PeldarexDTE\Offline\4_Json"), "DTE_33_800.json");

            Assert.Equal("En ejecución", Pipe(OfflineDteConstantes.ComandoEstado));
            Assert.Equal("false", Pipe("ESTADO_DTE_ENCOLADO_24H"));

            File.WriteAllText(antiguo, "{}");
            // Only the last write time is moved back two days, and that alone changes the answer
            // to true.
            File.SetLastWriteTime(antiguo, DateTime.Now.AddDays(-2));
            try
            {
                Assert.Equal("true", Pipe("ESTADO_DTE_ENCOLADO_24H"));
            }
            finally
            {
                // Removing the file keeps later checks of the same command at false.
                File.Delete(antiguo);
            }
        }
    }
}
