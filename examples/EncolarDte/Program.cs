/*
 * With one argument, sends it as a command over ElraRa's named pipe and prints the reply. With
 * three, it reads the offline configuration, builds a DTE record with the XML hash and encrypted
 * company data, and writes it as JSON into the pending folder.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using MiviLor;
using PeldarexUtilesCSharp.Encrypt;

namespace EncolarDte
{
    /// <summary>
    /// Ejemplo del lado emisor con MiviLor: encola un DTE para ElraRa, o le envía un comando por el
    /// pipe. Se corre desde la misma carpeta de trabajo que ElraRa.
    ///   EncolarDte &lt;tipo&gt; &lt;folio&gt; &lt;rutaXml&gt;
    ///   EncolarDte &lt;COMANDO&gt;
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 1)
                return EnviarComando(args[0]);

            if (args.Length != 3)
            {
                Console.WriteLine("Uso: EncolarDte <tipo> <folio> <rutaXml> | EncolarDte <COMANDO>");
                return 1;
            }

            string rutaConfig = Path.GetFullPath(Path.Combine(OfflineDteConstantes.PathRaiz, OfflineDteConstantes.NombreArchivoConfiguracion));
            // Null config means the file could not be read, and error says why.
            OfflineDataConfig config = OfflineDataHandler.GetOfflineDataConfig(new Uri(rutaConfig), out string error);
            if (config == null)
            {
                Console.WriteLine("No se pudo leer la configuración: " + error);
                return 1;
            }

            string rutaXml = Path.GetFullPath(args[2]);
            // int.Parse throws on a non-numeric type. A missing XML gives an empty hash instead of
            // failing. Otherwise the hash is SHA-256 as 64 uppercase hex characters.
            OfflineDataDto dto = new OfflineDataDto
            {
                TipoDte = int.Parse(args[0]),
                Folio = args[1],
                FechaEmision = DateTime.Now,
                CorreoComercial = "",
                NombreFormato = "",
                Hash = File.Exists(rutaXml) ? BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(rutaXml))).Replace("-", "") : "",
                PathDte = rutaXml,
                A = Encrypter.Cifrar(config.RutEmpresa),
                B = Encrypter.Cifrar(config.ConexionMaestra)
            };

            // The name is company RUT, a timestamp to the second, type and folio, joined by
            // semicolons. The same DTE queued twice within one second gets the same name.
            string nombre = config.RutEmpresa + ";" + DateTime.Now.ToString("yyyyMMddHHmmss") + ";" + args[0] + ";" + args[1];
            OfflineDataHandler.WriteClassLikeJsonToDisc(new Uri(Path.GetFullPath(Path.Combine(OfflineDteConstantes.PathPendiente, nombre))), dto);
            Console.WriteLine("DTE encolado: " + nombre);
            return 0;
        }

        static int EnviarComando(string comando)
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", OfflineDteConstantes.NameServer, PipeDirection.InOut))
            {
                // Waits up to 5000 ms for the server and throws a TimeoutException if none
                // answers.
                pipe.Connect(5000);
                StreamWriter sw = new StreamWriter(pipe) { AutoFlush = true };
                sw.WriteLine(comando);
                // ReadToEnd returns only when the server closes its end.
                Console.WriteLine(new StreamReader(pipe).ReadToEnd().Trim());
            }
            return 0;
        }
    }
}
