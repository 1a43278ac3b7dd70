/*
 * Checks, without a database, the helpers that handle tokens and the files kept on disk: JWT
 * payload extraction and validity, the encrypted token and connection string files, the master
 * connections file and the offline DTE data file. Each file test works in a fresh random folder
 * under the temp path, so no test sees another test's files.
 */
using System.Collections.Generic;
using System.IO;
using ElraRa.Util;
using MiviLor;
using Xunit;

namespace ElraRa.Tests
{
    /// <summary>
    /// Token, configuración guardada y archivos que comparten ElraRa y el programa emisor.
    /// </summary>
    public class ConfiguracionTests
    {
        /// <summary>
        /// Carries sub, sub_name, scope, aud and exp; a token with the same claims but no exp is
        /// rejected further down.
        /// </summary>
        static readonly string TokenCliente = Entorno.Token(new { sub = "cli-01", sub_name = "Cliente", scope = new[] { "dte" }, aud = new[] { "elrara" }, exp = 60 });

        static string CarpetaNueva()
        {
            string carpeta = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(carpeta);
            return carpeta;
        }

        [Fact]
        public void PayloadDelTokenSeDecodifica()
        {
            // The claim holds non-ASCII letters and "?>", and the payload must come back as
            // exactly this compact JSON.
            string token = Entorno.Token(new { sub = "ñandú?>" });

            Assert.True(ObusTokenV2Converter.TryExtractPayload(token, out string payload));
            Assert.Equal("{\"sub\":\"ñandú?>\"}", payload);
            Assert.False(ObusTokenV2Converter.TryExtractPayload("solo.dos", out _));
        }

        [Fact]
        public void TokenValidoSoloConTresPartesYDatosCompletos()
        {
            Assert.True(FuncGlobales.EsTokenJwtValido(TokenCliente));
            // Four forms are accepted: the bare token, the token after "Bearer ", the token
            // unwrapped from a bearer_token JSON field, and a token with idusr and tusr claims
            // instead of the client claims.
            Assert.True(FuncGlobales.EsTokenJwtValido("Bearer " + TokenCliente));
            Assert.True(ObusTokenV2Converter.TryFormatRawTokenV2("{\"bearer_token\":\"" + TokenCliente + "\"}", out string desenvuelto));
            Assert.True(FuncGlobales.EsTokenJwtValido(desenvuelto));
            Assert.True(FuncGlobales.EsTokenJwtValido(Entorno.Token(new { idusr = 7, tusr = "admin" })));

            Assert.False(FuncGlobales.EsTokenJwtValido(Entorno.Token(new { sub = "cli-01", sub_name = "Cliente", scope = new[] { "dte" }, aud = new[] { "elrara" } })));
            Assert.False(FuncGlobales.EsTokenJwtValido("texto cualquiera"));
        }

        [Fact]
        public void TokenYCadenaSeGuardanCifradosYSoloConSuClave()
        {
            string carpeta = CarpetaNueva();
            FuncGlobales.GuardarTokenYCadena(TokenCliente, "Server=uno", carpeta);
            Assert.DoesNotContain("Server=uno", File.ReadAllText(Path.Combine(carpeta, "cadena.peldarex")));

            // An empty token on this second save leaves the first token in place, while the
            // connection string is replaced with "Server=dos".
            FuncGlobales.GuardarTokenYCadena("", "Server=dos", carpeta);

            Assert.Equal(TokenCliente, FuncGlobales.DesencriptarToken(carpeta, FrmMenuPrincipal.secret));
            Assert.Equal("Server=dos", FuncGlobales.DesencriptarCadenaConexion(carpeta, FrmMenuPrincipal.secret));
            // A wrong key, or a folder with no saved files, gives null rather than an exception.
            Assert.Null(FuncGlobales.DesencriptarCadenaConexion(carpeta, "otra-clave"));
            Assert.Null(FuncGlobales.DesencriptarToken(CarpetaNueva(), FrmMenuPrincipal.secret));
        }

        [Fact]
        public void ConexionesMaestrasSeGuardanYCarganSinValoresConSeparador()
        {
            string archivo = Path.Combine(CarpetaNueva(), "configA.peldarex");
            // The value for rutB contains "&&&" and does not come back, so only rutA is read from
            // the file.
            var conexiones = new Dictionary<string, string> { { "rutA", "Server=a" }, { "rutB", "Server=b&&&x" } };

            Assert.True(MasterConnectionsHandler.SaveAllLogConnections(archivo, conexiones));

            Assert.Equal(new Dictionary<string, string> { { "rutA", "Server=a" } }, MasterConnectionsHandler.GetAllLogConnections(archivo));
        }

        [Fact]
        public void DatosOfflineSeEscribenYLeen()
        {
            var archivo = new System.Uri(Path.Combine(CarpetaNueva(), "dte"));
            Assert.True(OfflineDataHandler.WriteClassLikeJsonToDisc(archivo, new OfflineDataDto { TipoDte = 33, Folio = "9", A = "a" }));

            OfflineDataDto leido = OfflineDataHandler.GetOfflineDataDto(archivo, out string error);
            Assert.Equal("", error);
            Assert.Equal(33, leido.TipoDte);
            Assert.Equal("9", leido.Folio);

            // A file that does not exist gives null and a non-empty error text.
            Assert.Null(OfflineDataHandler.GetOfflineDataDto(new System.Uri(Path.Combine(CarpetaNueva(), "no")), out error));
            Assert.NotEqual("", error);
        }
    }
}
