/*
 * Tests run the JSON monitors and the cajas worker against an HttpListener on a free loopback
 * port. A background thread records each request's path and Authorization header, and answers 400
 * when the body contains "rechazar", otherwise 200. Each test instance has its own random
 * temporary folder. Most tests check which date-named subfolder a file is moved to. Dispose stops
 * the monitors before it closes the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ElraRa.Tests
{
    /// <summary>
    /// Modo JSON: los monitores de FuncGlobales y los trabajadores de cajas, con una API de prueba
    /// que rechaza (400) los cuerpos que dicen "rechazar".
    /// </summary>
    public class JsonTests : IDisposable
    {
        readonly HttpListener _api = new HttpListener();
        /// <summary>
        /// Written by the listener thread and read by the tests, always under a lock on the list
        /// itself.
        /// </summary>
        readonly List<string> _recibidos = new List<string>();
        readonly string _base;
        readonly string _carpeta = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        const string Token = "Bearer abc.def.ghi";

        public JsonTests()
        {
            // Binding to port 0 lets the OS pick a free port; it is released right away so
            // HttpListener can take it.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            _base = "http://127.0.0.1:" + ((IPEndPoint)libre.LocalEndpoint).Port + "/";
            libre.Stop();

            _api.Prefixes.Add(_base);
            _api.Start();
            new Thread(() =>
            {
                // Closing the listener ends the loop; HttpListenerException thrown by GetContext
                // is ignored and IsListening is checked again.
                while (_api.IsListening)
                {
                    try
                    {
                        var contexto = _api.GetContext();
                        // The body is read in full before the status is chosen, because the status
                        // depends on its content.
                        string cuerpo = new StreamReader(contexto.Request.InputStream).ReadToEnd();
                        lock (_recibidos)
                            _recibidos.Add(contexto.Request.Url.AbsolutePath + " " + contexto.Request.Headers["Authorization"]);
                        contexto.Response.StatusCode = cuerpo.Contains("rechazar") ? 400 : 200;
                        contexto.Response.Close();
                    }
                    catch (HttpListenerException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            FuncGlobales.DetenerMonitores();
            _api.Close();
        }

        string Carpeta(string nombre)
        {
            string ruta = Path.Combine(_carpeta, nombre);
            Directory.CreateDirectory(ruta);
            return ruta;
        }

        /// <summary>
        /// Moved files land in a subfolder named for the current date in yyyy-MM-dd form.
        /// </summary>
        static string Hoy(string carpeta) => Path.Combine(carpeta, DateTime.Now.ToString("yyyy-MM-dd"));

        [Fact]
        public void MonitorDteEnviaArchivaRechazaYConservaSinRespuesta()
        {
            string pendientes = Carpeta("4_Json"), almacen = Carpeta("5_JsonAlmacen"), errores = Carpeta("6_JsonAlmacenErrores");
            File.WriteAllText(Path.Combine(pendientes, "DTE_33_1.json"), "{\"folio\":1}");
            File.WriteAllText(Path.Combine(pendientes, "DTE_33_2.json"), "{\"folio\":2,\"nota\":\"rechazar\"}");

            FuncGlobales.MonitorAndProcessJsonFiles(pendientes, almacen, errores, _base + "dte/emitir", Token, 1);

            // File 1 is accepted (200) and archived; file 2 contains "rechazar", gets 400 and
            // lands under the error folder.
            Entorno.Esperar(() => File.Exists(Path.Combine(Hoy(almacen), "DTE_33_1.json")) && File.Exists(Path.Combine(Hoy(errores), "DTE_33_2.json")), "enviar y rechazar");
            lock (_recibidos)
                Assert.Contains("/dte/emitir Bearer abc.def.ghi", _recibidos);

            // Restarts monitoring against an address where this test has no listener, so no
            // request can succeed.
            FuncGlobales.MonitorAndProcessJsonFiles(pendientes, almacen, errores, "http://127.0.0.1:1/dte/emitir", Token, 1);
            File.WriteAllText(Path.Combine(pendientes, "DTE_33_3.json"), "{\"folio\":3}");
            Thread.Sleep(2500);

            // With no response, file 3 stays pending instead of moving to either folder.
            Assert.True(File.Exists(Path.Combine(pendientes, "DTE_33_3.json")));
            // Only the requests for files 1 and 2 were ever recorded.
            lock (_recibidos)
                Assert.Equal(2, _recibidos.Count);
        }

        [Fact]
        public void MonitorCajasEnviaAperturaYCierreHastaQueSeDetiene()
        {
            string pendientes = Carpeta("7_Cajas"), ok = Carpeta("9_Ok"), errores = Carpeta("8_Errores");
            File.WriteAllText(Path.Combine(pendientes, "apertura.json"), "{\"endpointKey\":\"cajas.apertura\",\"correlativo\":5}");
            File.WriteAllText(Path.Combine(pendientes, "mov.json"), "{\"endpointKey\":\"cajas.movimiento.insert\",\"correlativo\":5}");
            File.WriteAllText(Path.Combine(pendientes, "cierre.json"), "{\"endpointKey\":\"cajas.cierre\",\"correlativocierre\":5}");

            // Each endpointKey maps to a route appended to the base URL: cajas.apertura to
            // /cajas/apertura, cajas.movimiento.insert to /cajas/movimiento/create, cajas.cierre
            // to /cajas/cierre/v2.
            FuncGlobales.MonitorAndProcessJsonCajasOrdenado(pendientes, ok, errores, _base + "peldarex/autoservicio", Token, 1, 1);

            Entorno.Esperar(() => Directory.Exists(Hoy(ok)) && Directory.GetFiles(Hoy(ok)).Length == 3, "enviar apertura, movimiento y cierre");
            lock (_recibidos)
                Assert.Equal(new[] { "/peldarex/autoservicio/cajas/apertura", "/peldarex/autoservicio/cajas/movimiento/create", "/peldarex/autoservicio/cajas/cierre/v2" }, _recibidos.Select(r => r.Split(' ')[0]).ToArray());

            // After the monitors stop, a new file must stay in the pending folder.
            FuncGlobales.DetenerMonitores();
            Thread.Sleep(500);
            File.WriteAllText(Path.Combine(pendientes, "otra.json"), "{\"endpointKey\":\"cajas.apertura\",\"correlativo\":6}");
            Thread.Sleep(2500);
            Assert.True(File.Exists(Path.Combine(pendientes, "otra.json")));
        }

        [Fact]
        public void TickDeAperturaEnviaLaAperturaAntesQueLosMovimientos()
        {
            string pendientes = Carpeta("7_Cajas"), ok = Carpeta("9_Ok"), errores = Carpeta("8_Errores");
            File.WriteAllText(Path.Combine(pendientes, "mov.json"), "{\"endpointKey\":\"cajas.movimiento.insert\",\"correlativo\":5}");
            File.WriteAllText(Path.Combine(pendientes, "apertura.json"), "{\"endpointKey\":\"cajas.apertura\",\"correlativo\":5}");

            // The movement file was written first, yet the first tick sends only the opening and
            // leaves mov.json pending.
            Assert.Equal(1, CajasJsonWorker.ProcesarTickApertura(pendientes, ok, errores, _base, Token));
            Assert.True(File.Exists(Path.Combine(pendientes, "mov.json")));

            // The base URL is passed without a prefix, so the recorded routes start directly at
            // /cajas.
            Assert.Equal(1, CajasJsonWorker.ProcesarTickApertura(pendientes, ok, errores, _base, Token));
            lock (_recibidos)
                Assert.Equal(new[] { "/cajas/apertura", "/cajas/movimiento/create" }, _recibidos.Select(r => r.Split(' ')[0]).ToArray());

            // Un nombre ya enviado hoy no deja el archivo pendiente para un segundo envío.
            File.WriteAllText(Path.Combine(pendientes, "apertura.json"), "{\"endpointKey\":\"cajas.apertura\",\"correlativo\":6}");
            Assert.Equal(1, CajasJsonWorker.ProcesarTickApertura(pendientes, ok, errores, _base, Token));
            Assert.False(File.Exists(Path.Combine(pendientes, "apertura.json")));
            // Three files in today's ok folder means the second apertura.json was kept beside the
            // first, not written over it.
            Assert.Equal(3, Directory.GetFiles(Hoy(ok)).Length);
        }

        [Fact]
        public void CargarItemsApartaLosInvalidosYOrdenaPorRuta()
        {
            // Invalid items go to the fixed offline error folder under Entorno's working
            // directory, not to this test's folder; touching Entorno runs its static constructor
            // first.
            string apartadosHoy = Hoy(Entorno.Ruta(@"C:\PeldarexDTE\Offline\8_JsonCajasAlmacenErrores"));
            string pendientes = Carpeta("7_Cajas");
            File.WriteAllText(Path.Combine(pendientes, "desconocido.json"), "{\"endpointKey\":\"cajas.otra\",\"correlativo\":1}");
            File.WriteAllText(Path.Combine(pendientes, "sin_corr.json"), "{\"endpointKey\":\"cajas.apertura\",\"correlativo\":0}");
            File.WriteAllText(Path.Combine(pendientes, "cierre.json"), "{\"endpointKey\":\"cajas.cierre\",\"correlativocierre\":8}");
            File.WriteAllText(Path.Combine(pendientes, "redondeo.json"), "{\"endpointKey\":\"redondeo.apply\",\"correlativo\":8}");
            File.WriteAllText(Path.Combine(pendientes, "apertura.json"), "{\"endpointKey\":\"cajas.apertura\",\"correlativo\":8}");

            // Loading sets aside invalid files; grouping keys the remaining items by correlative.
            var grupos = _CajasJsonWorker.AgruparYOrdenarPorCorrelativo(_CajasJsonWorker.CargarItems(pendientes));

            // The unknown key and the zero correlative are excluded; the closing's
            // correlativocierre of 8 puts it in the same group as the items with correlativo 8.
            Assert.Equal(new long[] { 8 }, grupos.Keys.ToArray());
            // Items are ordered by their endpoint, not by file name, which would put cierre.json
            // before redondeo.json.
            Assert.Equal(new[] { "apertura.json", "redondeo.json", "cierre.json" }, grupos[8].Select(i => i.NombreArchivo).ToArray());
            string[] apartados = Directory.GetFiles(apartadosHoy).Select(Path.GetFileName).ToArray();
            Assert.Contains(apartados, n => n.StartsWith("ERR_ROUTING_") && n.EndsWith("_desconocido.json"));
            Assert.Contains(apartados, n => n.StartsWith("ERR_CORRELATIVO_") && n.EndsWith("_sin_corr.json"));
        }
    }
}
