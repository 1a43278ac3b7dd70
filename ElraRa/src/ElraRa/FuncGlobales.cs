using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ElraRa.Models.Services;
using MiviLor;

namespace ElraRa
{
    /// <summary>
    /// Configuración guardada (token y cadena de conexión global cifrados en la carpeta de log) y
    /// los monitores del envío JSON a las API.
    /// </summary>
    public class FuncGlobales
    {
        const string _archivoToken = "token.peldarex";
        const string _archivoCadena = "cadena.peldarex";

        private static CancellationTokenSource _monitorJson;
        private static CancellationTokenSource _monitorCajas;

        /// <summary>
        /// Cifra y guarda cada valor no vacío en su propio archivo; un valor nulo o vacío deja el
        /// archivo guardado como estaba. Una carpeta nula es la carpeta de log.
        /// </summary>
        public static void GuardarTokenYCadena(string token, string cadena, string carpeta)
        {
            carpeta = carpeta ?? OfflineDteConstantes.PathLog;
            Directory.CreateDirectory(carpeta);

            if (!string.IsNullOrEmpty(token))
                File.WriteAllText(Path.Combine(carpeta, _archivoToken), Cifrar(token, FrmMenuPrincipal.secret));

            if (!string.IsNullOrEmpty(cadena))
                File.WriteAllText(Path.Combine(carpeta, _archivoCadena), Cifrar(cadena, FrmMenuPrincipal.secret));
        }

        public static string DesencriptarCadenaConexion(string carpeta, string clave)
        {
            return Descifrar(Path.Combine(carpeta ?? OfflineDteConstantes.PathLog, _archivoCadena), clave);
        }

        public static string DesencriptarToken(string carpeta, string clave)
        {
            return Descifrar(Path.Combine(carpeta ?? OfflineDteConstantes.PathLog, _archivoToken), clave);
        }

        private static byte[] Llave(string clave) => new SHA256Managed().ComputeHash(Encoding.UTF8.GetBytes(clave));

        /// <summary>
        /// AES con la clave derivada de clave; el archivo guarda IV, texto cifrado y su HMAC en Base64.
        /// </summary>
        private static string Cifrar(string texto, string clave)
        {
            byte[] llave = Llave(clave);
            using (var aes = Aes.Create())
            using (var cifrador = aes.CreateEncryptor(llave, aes.IV))
            {
                byte[] datos = Encoding.UTF8.GetBytes(texto);
                byte[] ivYCifrado = aes.IV.Concat(cifrador.TransformFinalBlock(datos, 0, datos.Length)).ToArray();
                return Convert.ToBase64String(ivYCifrado.Concat(new HMACSHA256(llave).ComputeHash(ivYCifrado)).ToArray());
            }
        }

        /// <summary>
        /// Nulo si el archivo no existe o no se descifra con esa clave.
        /// </summary>
        private static string Descifrar(string ruta, string clave)
        {
            try
            {
                if (!File.Exists(ruta))
                    return null;

                byte[] llave = Llave(clave);
                byte[] todo = Convert.FromBase64String(File.ReadAllText(ruta));
                byte[] ivYCifrado = todo.Take(todo.Length - 32).ToArray();
                if (!new HMACSHA256(llave).ComputeHash(ivYCifrado).SequenceEqual(todo.Skip(todo.Length - 32)))
                    return null;

                using (var aes = Aes.Create())
                using (var descifrador = aes.CreateDecryptor(llave, ivYCifrado.Take(16).ToArray()))
                    return Encoding.UTF8.GetString(descifrador.TransformFinalBlock(ivYCifrado, 16, ivYCifrado.Length - 16));
            }
            catch (Exception ex)
            {
                Helper.Elog("No se pudo descifrar " + Path.GetFileName(ruta) + ": " + ex.Message, true);
                return null;
            }
        }

        public static bool ValidarConexion(string cadena)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(cadena))
                    connection.Open();
                return true;
            }
            catch (Exception ex)
            {
                Helper.Elog("La cadena de conexión global no es válida: " + ex.Message, true);
                return false;
            }
        }

        /// <summary>
        /// Acepta el token con o sin "Bearer "; debe tener tres partes y datos de cliente o de
        /// usuario completos.
        /// </summary>
        public static bool EsTokenJwtValido(string token)
        {
            string limpio = token.Trim();
            if (limpio.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                limpio = limpio.Substring("Bearer ".Length);

            if (limpio.Split('.').Length != 3)
                return false;

            return ObusTokenV2ClientDataProvider.Get(limpio).DataOk() || ObusTokenV2UserDataProvider.Get(limpio).DataOk();
        }

        /// <summary>
        /// Lee el parámetro ENVIO_JSON de la base global: "1" es envío JSON. Una conexión fallida lanza.
        /// </summary>
        public static bool ObtenerEnvioJson(string cadena)
        {
            using (SqlConnection connection = new SqlConnection(cadena))
            {
                connection.Open();

                using (SqlCommand command = new SqlCommand("SELECT valor FROM parametros WHERE nombre = @nombre", connection))
                {
                    command.Parameters.AddWithValue("@nombre", "ENVIO_JSON");
                    return Convert.ToString(command.ExecuteScalar()) == "1";
                }
            }
        }

        /// <summary>
        /// Cada intervaloSegundos envía los *.json de carpetaJson, el más antiguo primero. Aceptado va
        /// a carpetaAlmacen\fecha, rechazado a carpetaErrores\fecha; sin respuesta de la API queda.
        /// </summary>
        public static void MonitorAndProcessJsonFiles(string carpetaJson, string carpetaAlmacen, string carpetaErrores, string apiUrl, string token, int intervaloSegundos)
        {
            IniciarMonitor(ref _monitorJson, intervaloSegundos, () =>
            {
                var archivos = new DirectoryInfo(carpetaJson).GetFiles("*.json").OrderBy(f => f.LastWriteTime);

                foreach (FileInfo archivo in archivos)
                {
                    try
                    {
                        var (ok, status, resp) = CajasJsonWorker.PostJson(apiUrl, File.ReadAllText(archivo.FullName), token);

                        if (status == -1)
                        {
                            Helper.Elog("[JSON] " + archivo.Name + " sin respuesta de la API. Queda pendiente.", false);
                            continue;
                        }

                        string carpetaDestino = Path.Combine(ok ? carpetaAlmacen : carpetaErrores, DateTime.Now.ToString("yyyy-MM-dd"));
                        Directory.CreateDirectory(carpetaDestino);
                        File.Move(archivo.FullName, Path.Combine(carpetaDestino, archivo.Name));

                        Helper.Elog("[JSON] " + archivo.Name + (ok ? " enviado (" : " rechazado (") + status + ") → " + carpetaDestino, !ok);
                    }
                    catch (Exception ex)
                    {
                        Helper.Elog("[JSON] Error al enviar " + archivo.Name + ": " + ex.Message, true);
                    }
                }
            });
        }

        /// <summary>
        /// Cada intervaloSegundos corre un tick de apertura de CajasJsonWorker; el de cierre solo corre
        /// en un tick en que el de apertura no envió nada, para que el cierre espere a los movimientos.
        /// </summary>
        public static void MonitorAndProcessJsonCajasOrdenado(string carpetaPendientes, string carpetaOk, string carpetaErrores, string apiBaseCajas, string token, int intervaloSegundos, int maxPorVuelta)
        {
            IniciarMonitor(ref _monitorCajas, intervaloSegundos, () =>
            {
                if (CajasJsonWorker.ProcesarTickApertura(carpetaPendientes, carpetaOk, carpetaErrores, apiBaseCajas, token, maxPorVuelta) == 0)
                    CajasJsonWorker.ProcesarTickCierre(carpetaPendientes, carpetaOk, carpetaErrores, apiBaseCajas, token, maxPorVuelta);
            });
        }

        public static void DetenerMonitores()
        {
            _monitorJson?.Cancel();
            _monitorCajas?.Cancel();
        }

        /// <summary>
        /// Un solo ciclo por monitor: una nueva llamada detiene el anterior.
        /// </summary>
        private static void IniciarMonitor(ref CancellationTokenSource monitor, int intervaloSegundos, Action vuelta)
        {
            monitor?.Cancel();
            CancellationTokenSource cts = new CancellationTokenSource();
            monitor = cts;

            Task.Run(() =>
            {
                while (!cts.IsCancellationRequested)
                {
                    try
                    {
                        vuelta();
                    }
                    catch (Exception ex)
                    {
                        Helper.Elog("Error en el monitor: " + ex.Message, true);
                    }

                    cts.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(intervaloSegundos));
                }
            });
        }
    }
}
