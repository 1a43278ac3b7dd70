/*
 * Drives the program's database mode end to end. Each test puts rows into the Facturas or Maestra
 * databases through Entorno.Sql, queues DTEs with Entorno.Encolar, and polls with Entorno.Esperar
 * until an archived file for the RUT and folio appears in the store folder or a row changes. The
 * status at the front of the archived file name and the rows left in contribbydte and VenDte are
 * then checked. The last test calls FuncGlobales directly to check connection validation and the
 * ENVIO_JSON parameter.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;

namespace ElraRa.Tests
{
    /// <summary>
    /// Modo base de datos por el camino del programa: cola, UpdateDteGlobal, base global y maestra.
    /// </summary>
    public class BaseDatosTests
    {
        static string Almacen => Entorno.Ruta(@"C:\PeldarexDTE\Offline\5_JsonAlmacen");

        /// <summary>
        /// Gives the first file name in the store that holds ";rut;" and ends in ";folio", or null
        /// while none is there. The tests read the status before its first ";", such as "Ok" or
        /// "Error4".
        /// </summary>
        static string Archivado(string rut, long folio) =>
            Directory.GetFiles(Almacen).Select(Path.GetFileName).FirstOrDefault(n => n.Contains(";" + rut + ";") && n.EndsWith(";" + folio));

        /// <summary>
        /// Writes a minimal DTE for the folio in the working folder and returns its full path. It
        /// writes the same text each time, so calling it again after the run gives the bytes that
        /// the queued DTE carried.
        /// </summary>
        static string Xml(long folio)
        {
            string ruta = Path.GetFullPath("dte_" + folio + ".xml");
            File.WriteAllText(ruta, "<DTE><Folio>" + folio + "</Folio></DTE>");
            return ruta;
        }

        [Fact]
        public void DteEncoladoSeInsertaReemplazaRechazadoYNoDuplica()
        {
            var formulario = Entorno.Formulario;
            const string rut = "11111111-1";
            // Folio 202 starts with estado_sii 5 and folio 203 with 1. After the run, 201 is new,
            // 202 holds estado 1, and 203 is refused as already present and keeps a null dte_xml.
            Entorno.Sql(Entorno.Facturas, "INSERT INTO contribbydte (rut, tipo_sii, numdoc, estado_sii) VALUES (@p0, 33, 202, 5)", rut);
            Entorno.Sql(Entorno.Facturas, "INSERT INTO contribbydte (rut, tipo_sii, numdoc, estado_sii) VALUES (@p0, 33, 203, 1)", rut);

            foreach (long folio in new long[] { 201, 202, 203 })
                Entorno.Encolar(rut, 33, folio, Xml(folio));

            Entorno.Esperar(() => new long[] { 201, 202, 203 }.All(f => Archivado(rut, f) != null), "archivar los tres DTE");
            Assert.StartsWith("Ok;", Archivado(rut, 201));
            Assert.StartsWith("Ok;", Archivado(rut, 202));
            Assert.StartsWith("Error5_YA_EXISTE;", Archivado(rut, 203));

            byte[] xml = (byte[])Entorno.Sql(Entorno.Facturas, "SELECT dte_xml FROM contribbydte WHERE rut = @p0 AND numdoc = 201", rut);
            Assert.Equal(File.ReadAllBytes(Xml(201)), xml);
            Assert.Equal(1, Entorno.Sql(Entorno.Facturas, "SELECT estado_sii FROM contribbydte WHERE rut = @p0 AND numdoc = 202", rut));
            Assert.Equal(DBNull.Value, Entorno.Sql(Entorno.Facturas, "SELECT dte_xml FROM contribbydte WHERE rut = @p0 AND numdoc = 203", rut));
        }

        [Fact]
        public void DteSinXmlSeArchivaYSeRechazaEnVenDte()
        {
            var formulario = Entorno.Formulario;
            const string rut = "22222222-2";
            Entorno.Sql(Entorno.Maestra, "INSERT INTO VenDte (tipo_dte, folio, estado_sii) VALUES (33, 301, 0)");

            Entorno.Encolar(rut, 33, 301, Path.GetFullPath("no_existe.xml"));

            Entorno.Esperar(() => Archivado(rut, 301) != null, "archivar el DTE sin XML");
            Assert.StartsWith("Error4;", Archivado(rut, 301));
            // The archive file and the VenDte state are checked with separate waits, so the test
            // does not depend on which of the two comes first.
            Entorno.Esperar(() => 5.Equals(Entorno.Sql(Entorno.Maestra, "SELECT estado_sii FROM VenDte WHERE folio = 301")), "estado 5 en VenDte");
        }

        [Fact]
        public void EstadoCambiadoEnGlobalSeCopiaAVenDte()
        {
            var formulario = Entorno.Formulario;
            const string rut = "33333333-3";
            Entorno.Sql(Entorno.Maestra, "INSERT INTO VenDte (tipo_dte, folio, estado_sii) VALUES (33, 401, 1)");
            Entorno.Encolar(rut, 33, 401, Xml(401));
            Entorno.Esperar(() => Archivado(rut, 401) != null, "enviar el DTE");

            Entorno.Sql(Entorno.Facturas, "UPDATE contribbydte SET estado_sii = 4 WHERE rut = @p0 AND numdoc = 401", rut);

            Entorno.Esperar(() => 4.Equals(Entorno.Sql(Entorno.Maestra, "SELECT estado_sii FROM VenDte WHERE folio = 401")), "estado 4 copiado a VenDte");
        }

        [Fact]
        public void ValidarConexionYModoDeEnvio()
        {
            Assert.True(FuncGlobales.ValidarConexion(Entorno.Facturas));
            Assert.False(new SqlConnectionStringBuilder(Entorno.Facturas).TrustServerCertificate);
            Assert.False(FuncGlobales.ValidarConexion(Entorno.Cadena("factura")));

            Assert.False(FuncGlobales.ObtenerEnvioJson(Entorno.Facturas));
            // ENVIO_JSON is set to '1' only for the next assert and is set back to '0' in finally,
            // whether or not that assert passes.
            Entorno.Sql(Entorno.Facturas, "UPDATE parametros SET valor = '1' WHERE nombre = 'ENVIO_JSON'");
            try
            {
                Assert.True(FuncGlobales.ObtenerEnvioJson(Entorno.Facturas));
            }
            finally
            {
                Entorno.Sql(Entorno.Facturas, "UPDATE parametros SET valor = '0' WHERE nombre = 'ENVIO_JSON'");
            }

            Assert.ThrowsAny<SqlException>(() => FuncGlobales.ObtenerEnvioJson(Entorno.Cadena("factura")));
        }
    }
}
