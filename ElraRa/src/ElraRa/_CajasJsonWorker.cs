/*
 * Loads queued cash-register JSON files into typed items and orders them for sending.
 * `CargarItems` reads each file in a folder with lock retries. It parses the file, requires a
 * non-empty `endpointKey` that `FrmMenuPrincipal.ResolverCajaRoute` maps to a method, path and
 * order, and requires a positive correlative. Any file failing a check is moved to a fixed dated
 * error folder with a reason prefix. `AgruparYOrdenarPorCorrelativo` then groups the valid items
 * by correlative and sorts each group by route order, file time and name.
 */
using Newtonsoft.Json.Linq;

using System;

using System.Collections.Generic;

using System.Linq;

using System.IO;

namespace ElraRa

{

    public static class _CajasJsonWorker

    {

        /// <summary>
        /// Returns only the files that passed every check. Every rejected file has already been
        /// moved out of the folder, or left in place if the move itself failed.
        /// </summary>
        public static List<CajaItem> CargarItems(string carpeta, int maxReintentosLectura = 5)

        {

            var items = new List<CajaItem>();

            var archivos = Directory.EnumerateFiles(carpeta, "*.json");

            foreach (var ruta in archivos)

            {

                try

                {

                    // Null means the file stayed locked through every retry and has already been
                    // quarantined as `ERR_READLOCK`.
                    string json = TryReadJsonOrQuarantine(ruta, maxReintentosLectura);
                    if (json == null) continue;
                    JObject jobj;
                    try
                    {
                        jobj = JObject.Parse(json);
                    }
                    catch (Exception exJson)
                    {
                        MoverAErrores(ruta, @"C:\PeldarexDTE\Offline\8_JsonCajasAlmacenErrores",
                            "ERR_JSON", "JSON inválido: " + exJson.Message);
                        continue;
                    }

                    // Only the exact-case `endpointKey` property is read. Other casings count as
                    // missing and go to `ERR_ENDPOINTKEY`.
                    string key = (string)jobj["endpointKey"] ?? "";

                    if (string.IsNullOrWhiteSpace(key))
                    {
                        MoverAErrores(ruta, @"C:\PeldarexDTE\Offline\8_JsonCajasAlmacenErrores",
                            "ERR_ENDPOINTKEY", "endpointKey vacío o no presente.");
                        continue;
                    }


                    (string Method, string Path, int Order) route;
                    try
                    {
                        // The resolver signals an unknown key by throwing. The key is written to
                        // the log so it can be traced.
                        route = FrmMenuPrincipal.ResolverCajaRoute(key);
                    }
                    catch (Exception exKey)
                    {
                        MoverAErrores(ruta, @"C:\PeldarexDTE\Offline\8_JsonCajasAlmacenErrores",
                            "ERR_ROUTING", "endpointKey no reconocido '" + key + "': " + exKey.Message);
                        continue;
                    }

                    // `correlativocierre` is used only when `correlativo` is absent or null. A
                    // present `"correlativo": 0` is not null, so the fallback is skipped and the
                    // file is rejected below.
                    long correlativo = (long?)jobj["correlativo"] ?? (long?)jobj["correlativocierre"] ?? 0L;
                    if (correlativo <= 0)
                    {
                        MoverAErrores(ruta, @"C:\PeldarexDTE\Offline\8_JsonCajasAlmacenErrores",
                            "ERR_CORRELATIVO", "correlativo/correlativocierre faltante o 0.");
                        continue;
                    }

                    var fi = new FileInfo(ruta);

                    // `Json` keeps the raw text as read. `FechaArchivo` is the local last-write
                    // time used as the second sort key.
                    items.Add(new CajaItem

                    {

                        RutaArchivo = ruta,

                        NombreArchivo = fi.Name,

                        EndpointKey = key,

                        Correlativo = correlativo,

                        Method = route.Method,

                        Path = route.Path,

                        Order = route.Order,

                        FechaArchivo = fi.LastWriteTime,

                        Json = json

                    });

                }

                catch (Exception ex)

                {

                    // Cualquier otra falla no prevista, también a errores
                    MoverAErrores(ruta, @"C:\PeldarexDTE\Offline\8_JsonCajasAlmacenErrores",
                        "ERR_DESCONOCIDO", ex.Message);
                }

            }

            return items;

        }

        public static Dictionary<long, List<CajaItem>> AgruparYOrdenarPorCorrelativo(IEnumerable<CajaItem> items)

        {

            // Example: for correlative 7, an item with `Order` 1 comes before one with `Order` 2
            // even if it is newer. Items with equal order are sorted by date, then by name
            // ignoring case.
            return items

                .GroupBy(x => x.Correlativo)

                .ToDictionary(

                    g => g.Key,

                    g => g

                        .OrderBy(x => x.Order)             // PRIORIDAD 1: orden de endpoint

                        .ThenBy(x => x.FechaArchivo)       // PRIORIDAD 2: cronológico

                        .ThenBy(x => x.NombreArchivo, StringComparer.OrdinalIgnoreCase) // FIFO extra

                        .ToList()

                );

        }


        /// <summary>
        /// Returns the file text, or null after moving the file to errors. Waits grow by 200 ms per
        /// locked or denied attempt. Other exceptions are not caught here and reach `CargarItems`,
        /// which files them as `ERR_DESCONOCIDO`.
        /// </summary>
        private static string TryReadJsonOrQuarantine(string ruta, int intentos = 5, int delayInicialMs = 200)
        {
            int delay = delayInicialMs;
            for (int i = 1; i <= intentos; i++)
            {
                try
                {
                    using (var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var sr = new StreamReader(fs, System.Text.Encoding.UTF8))
                        return sr.ReadToEnd();
                }
                catch (IOException ex)
                {
                    Helper.Elog($"[CAJAS] Archivo en uso {Path.GetFileName(ruta)} (intento {i}/{intentos}): {ex.Message}", false);

                    System.Threading.Thread.Sleep(delay);
                    delay = delay + 200;
                }
                catch (UnauthorizedAccessException ex)
                {
                    Helper.Elog($"[CAJAS] Acceso denegado {Path.GetFileName(ruta)} (intento {i}/{intentos}): {ex.Message}", false);
                    System.Threading.Thread.Sleep(delay);
                    delay = delay + 200;
                }
            }

            // No se pudo leer → a errores con marca clara
            MoverAErrores(ruta, @"C:\PeldarexDTE\Offline\8_JsonCajasAlmacenErrores",
                          "ERR_READLOCK", "No fue posible leer el archivo luego de múltiples reintentos.");
            return null;
        }

        /// <summary>
        /// The destination name is the reason, a local date and time stamp to the millisecond, then
        /// the original name. This keeps repeated failures of the same file apart.
        /// </summary>
        public static void MoverAErrores(string rutaOrigen, string carpetaErrores, string motivo, string detalle = null)
        {
            try
            {
                // SUBCARPETA POR FECHA dentro de la carpeta de errores
                string fechaStr = DateTime.Now.ToString("yyyy-MM-dd");
                string carpetaDestino = Path.Combine(carpetaErrores, fechaStr);
                Directory.CreateDirectory(carpetaDestino);

                string baseNombre = Path.GetFileName(rutaOrigen);
                string stamp = $"{motivo}_{DateTime.Now:yyyyMMdd_HHmmssfff}";
                string destino = Path.Combine(carpetaDestino, $"{stamp}_{baseNombre}");

                try
                {
                    // If `File.Move` throws an `IOException`, it falls back to copy-then-delete.
                    // The copy overwrites any existing destination.
                    File.Move(rutaOrigen, destino);
                }
                catch (IOException)
                {
                    // Si cruza volúmenes o está en un share raro, copiamos y borramos
                    File.Copy(rutaOrigen, destino, overwrite: true);
                    File.Delete(rutaOrigen);
                }

                if (!string.IsNullOrWhiteSpace(detalle))
                    Helper.Elog("[CAJAS] Enviado a errores: " + destino + ". Detalle: " + detalle, false);
                else
                    Helper.Elog("[CAJAS] Enviado a errores: " + destino + ".", false);
            }
            catch (Exception ex)
            {
                // Any failure is only logged, so the file may stay in the source folder and be
                // loaded again on the next call.
                Helper.Elog("[CAJAS] Error moviendo a errores '" + rutaOrigen + "': " + ex.Message, false);
            }
        }



    }

    /// <summary>
    /// One validated queued file. `Method`, `Path` and `Order` come from the route resolved for its
    /// `endpointKey`, and `Json` is the file's raw text.
    /// </summary>
    public sealed class CajaItem

    {

        public string RutaArchivo { get; set; }

        public string NombreArchivo { get; set; }

        public string EndpointKey { get; set; }

        public long Correlativo { get; set; }

        public string Method { get; set; }

        public string Path { get; set; }

        public int Order { get; set; }

        public DateTime FechaArchivo { get; set; }

        public string Json { get; set; }

    }
}
