using System;
using System.IO;
using MiviLor;

namespace ElraRa
{
    /// <summary>
    /// Log diario en la carpeta de log y armado de la cadena de conexión global. Se llama desde
    /// varios hilos y desde bloques catch: las escrituras se serializan y nunca lanzan.
    /// </summary>
    public static class Helper
    {
        private static readonly object _bloqueo = new object();

        public static void Elog(string mensaje, bool esError)
        {
            Escribir(esError ? "ERROR" : "INFO", mensaje);
        }

        public static void Wlog(string mensaje)
        {
            Escribir("ADVERTENCIA", mensaje);
        }

        public static void Errlog(string mensaje)
        {
            Escribir("ERROR", mensaje);
        }

        private static void Escribir(string nivel, string mensaje)
        {
            try
            {
                lock (_bloqueo)
                {
                    Directory.CreateDirectory(OfflineDteConstantes.PathLog);
                    string archivo = Path.Combine(OfflineDteConstantes.PathLog, "Log_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
                    File.AppendAllText(archivo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + nivel + "] " + mensaje + Environment.NewLine);
                }
            }
            catch
            {
                // El log nunca debe interrumpir a quien lo llama.
            }
        }

        public static string ConstruirCadenaConexion(string password, string servidor, string baseDatos, string usuario)
        {
            return new StringConnectionGenerator().GetMsSqlConnectionString(servidor, baseDatos, usuario, password);
        }
    }
}
