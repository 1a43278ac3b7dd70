/*
 * Shared setup for the other test classes. The static constructor runs a bash script from the test
 * output folder against a new temporary folder, then makes that folder the current directory, so
 * relative and offline paths resolve inside it. Formulario saves a token and connection string,
 * then starts the main menu once on its own STA thread and hands the same instance to every test.
 * The assembly-level attribute turns off parallel tests because all of them share this working
 * directory and menu.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MiviLor;
using Newtonsoft.Json;
using PeldarexUtilesCSharp.Encrypt;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElraRa.Tests
{
    /// <summary>
    /// Una carpeta de trabajo propia para las rutas C:\PeldarexDTE\Offline\..., y el menú principal
    /// corriendo como lo arranca Program, con la cadena y el token guardados hacia el stand-in de SQL
    /// Server que arranca run-tests.sh.
    /// </summary>
    static class Entorno
    {
        /// <summary>
        /// Static field initializers run in textual order before the constructor body, so Servidor
        /// must stay above Facturas and Maestra, which read it through Cadena.
        /// </summary>
        public static readonly string Servidor = ConfigurationManager.AppSettings["servidorGlobal"];
        public static readonly string Facturas = Cadena("facturas");
        public static readonly string Maestra = Cadena("maestra");
        static FrmMenuPrincipal _formulario;

        static Entorno()
        {
            string carpeta = Path.Combine(Path.GetTempPath(), "ElraRa.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rutas-windows.sh");
            // WaitForExit keeps the folder from being used before the script finishes; the exit
            // code is not checked.
            Process.Start(new ProcessStartInfo("bash", "\"" + script + "\" \"" + carpeta + "\"") { UseShellExecute = false }).WaitForExit();
            Directory.SetCurrentDirectory(carpeta);
        }

        /// <summary>
        /// Every database uses the same server and the fixed login "sa"/"x".
        /// </summary>
        public static string Cadena(string baseDatos) => new StringConnectionGenerator().GetEntityConnectionString(Servidor, baseDatos, "sa", "x");

        /// <summary>
        /// GetFullPath resolves a relative name against the current directory the static
        /// constructor set.
        /// </summary>
        public static string Ruta(string carpetaOffline) => Path.GetFullPath(carpetaOffline);

        public static FrmMenuPrincipal Formulario
        {
            get
            {
                // Only the first call starts the menu; later calls return the cached instance.
                if (_formulario != null)
                    return _formulario;

                // The token and connection string are saved before the form thread starts.
                FuncGlobales.GuardarTokenYCadena(Token(new { sub = "cli-01", sub_name = "Cliente", scope = new[] { "dte" }, aud = new[] { "elrara" }, exp = 60 }), Facturas, null);

                var cargado = new ManualResetEventSlim();
                var hilo = new Thread(() =>
                {
                    var formulario = new FrmMenuPrincipal { ShowInTaskbar = false };
                    formulario.Load += (s, e) => cargado.Set();
                    // _formulario is assigned before Application.Run blocks, so it is already set
                    // when Load signals the waiting thread.
                    _formulario = formulario;
                    Application.Run(formulario);
                });
                // Windows Forms needs a single-threaded apartment thread for its message loop.
                hilo.SetApartmentState(ApartmentState.STA);
                // A background thread lets the test process exit while the message loop is still
                // running.
                hilo.IsBackground = true;
                hilo.Start();
                Assert.True(cargado.Wait(30000), "El menú principal no cargó.");
                return _formulario;
            }
        }

        public static string Token(object payload)
        {
            // Converts Base64 to Base64url: padding is trimmed and '+' and '/' become '-' and '_',
            // so "ab+/==" becomes "ab-_". The third segment is the literal text "firma", not a
            // computed signature.
            string Parte(object o) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(o))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return Parte(new { alg = "HS256", typ = "JWT" }) + "." + Parte(payload) + ".firma";
        }

        /// <summary>
        /// Deja un DTE en la cola como lo hace el programa emisor con MiviLor.
        /// </summary>
        public static void Encolar(string rut, int tipo, long folio, string rutaXml)
        {
            var dto = new OfflineDataDto
            {
                TipoDte = tipo,
                Folio = folio.ToString(),
                FechaEmision = DateTime.Now,
                CorreoComercial = "",
                NombreFormato = "",
                Hash = "hash-" + folio,
                PathDte = rutaXml,
                A = Encrypter.Cifrar(rut),
                B = Encrypter.Cifrar(Maestra)
            };
            // The file name has four fields separated by semicolons,
            // rut;yyyyMMddHHmmss;tipo;folio, for example R;<timestamp>;33;5.
            string nombre = rut + ";" + DateTime.Now.ToString("yyyyMMddHHmmss") + ";" + tipo + ";" + folio;
            // PathPendiente is resolved to a full path under the working directory before it
            // becomes a Uri.
            OfflineDataHandler.WriteClassLikeJsonToDisc(new Uri(Path.GetFullPath(Path.Combine(OfflineDteConstantes.PathPendiente, nombre))), dto);
        }

        public static object Sql(string cadena, string sql, params object[] valores)
        {
            using (var conexion = new SqlConnection(cadena))
            {
                conexion.Open();
                var comando = new SqlCommand(sql, conexion);
                // Values bind to @p0, @p1, … in argument order, so Sql(c, "select x from T where
                // id=@p0", 5) binds 5 to @p0.
                for (int i = 0; i < valores.Length; i++)
                    comando.Parameters.AddWithValue("@p" + i, valores[i]);
                // ExecuteScalar returns only the first column of the first row, or null when there
                // are no rows.
                return comando.ExecuteScalar();
            }
        }

        public static void Esperar(Func<bool> condicion, string descripcion)
        {
            // The condition is checked before any sleep, so a condition that is already true
            // returns at once; otherwise it is polled every 200 ms and fails after about 40
            // seconds.
            var reloj = Stopwatch.StartNew();
            while (!condicion())
            {
                Assert.True(reloj.Elapsed.TotalSeconds < 40, "No ocurrió: " + descripcion);
                Thread.Sleep(200);
            }
        }
    }
}
