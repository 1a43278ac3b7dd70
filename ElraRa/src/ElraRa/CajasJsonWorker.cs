/*
 * Sends queued cash-register JSON files to an HTTP API, one kind at a time. Each pass over the
 * pending folder reads every `*.json` file, oldest write time first. It keeps only files whose
 * `endpointKey` matches the wanted kind, POSTs each one's JSON to the base URL plus that kind's
 * path with a bearer token, and moves the file into a dated subfolder of the OK or error folder.
 * `ProcesarTickApertura` tries its three kinds in turn and stops at the first that sends anything.
 * `ProcesarTickCierre` runs its three kinds on every call and adds up the sends. Files of any
 * other kind stay in the pending folder.
 */
using System;

using System.IO;

using System.Linq;

using System.Net.Http;

using System.Net.Http.Headers;



using Newtonsoft.Json;

using Newtonsoft.Json.Linq;


namespace ElraRa

{
    internal static class CajasJsonWorker

    {

        // Llama esta función en tu timer cada “tick”.

        // Recibe paths y retorna cuántos se procesaron.

        //

        // apiBaseCajas: URL base del API de cajas

        // relative: ej "/cajas/apertura"

        // Se filtra por el "endpointKey" que trae cada JSON

        public static int ProcesarTickApertura(

            string carpetaPendientes,

            string carpetaOk,

            string carpetaErrores,

            string apiBaseCajas,

            string tokenJwt,

            int maxPorVuelta = 1)

        {

            // The three folders are created on every tick (doing nothing if they already exist),
            // so the later enumeration and moves do not fail on a first run.
            Directory.CreateDirectory(carpetaPendientes);

            Directory.CreateDirectory(carpetaOk);

            Directory.CreateDirectory(carpetaErrores);


            int procesados = ProcesarPorTipo(

                carpetaPendientes,

                carpetaOk,

                carpetaErrores,

                apiBaseCajas,

                tokenJwt,

                endpointKeyBuscado: "cajas.apertura",

                relativeApi: "/cajas/apertura",

                maxPorVuelta: maxPorVuelta);

            // Early return: movement inserts are tried only on ticks where no opening was sent.
            // With `maxPorVuelta` = 1 and two opening files pending, the first two ticks each send
            // one opening and return 1, and movements wait until the third tick.
            if (procesados > 0) return procesados;

            // 2) Movimiento -> /cajas/movimiento/create
            procesados = ProcesarPorTipo(
                carpetaPendientes, carpetaOk, carpetaErrores,
                apiBaseCajas, tokenJwt,
                endpointKeyBuscado: "cajas.movimiento.insert",
                relativeApi: "/cajas/movimiento/create",
                maxPorVuelta: maxPorVuelta);

            // Same gate: updates are reached only when neither openings nor inserts sent anything
            // this tick, and their count is then returned as is.
            if (procesados > 0) return procesados;



            // 3) Movimiento Update -> /cajas/movimiento/update
            procesados = ProcesarPorTipo(
                carpetaPendientes, carpetaOk, carpetaErrores,
                apiBaseCajas, tokenJwt,
                endpointKeyBuscado: "pvtMovCajaEnc.update",
                relativeApi: "/cajas/movimiento/update",
                maxPorVuelta: maxPorVuelta);

            return procesados;

        }

        public static int ProcesarTickCierre(

            string carpetaPendientes,

            string carpetaOk,

            string carpetaErrores,

            string apiBaseCajas,

            string tokenJwt,

            int maxPorVuelta = 1)

        {

            Directory.CreateDirectory(carpetaPendientes);

            Directory.CreateDirectory(carpetaOk);

            Directory.CreateDirectory(carpetaErrores);


            // Unlike the opening tick, all three kinds below run on every call, in this order
            // within the same tick. With `maxPorVuelta` = 1, up to 3 files can be sent per call.
            int cant = 0;


            // 4) Apertura v2 apply-> /cajas/apertura/v2/apply
            cant += ProcesarPorTipo(
                carpetaPendientes, carpetaOk, carpetaErrores,
                apiBaseCajas, tokenJwt,
                endpointKeyBuscado: "cajas.apertura.v2",
                relativeApi: "/cajas/apertura/v2/apply",
                maxPorVuelta: maxPorVuelta);



            // 5) Aplicación de redondeo de caja-> /cajas/redondeo
            cant += ProcesarPorTipo(
                carpetaPendientes, carpetaOk, carpetaErrores,
                apiBaseCajas, tokenJwt,
                endpointKeyBuscado: "pvtMovCajaEnc.redondeo.apply",
                relativeApi: "/cajas/redondeo",
                maxPorVuelta: maxPorVuelta);


            // 6) Cierre caja -> /cajas/cierre/v2
            cant += ProcesarPorTipo(
                carpetaPendientes, carpetaOk, carpetaErrores,
                apiBaseCajas, tokenJwt,
                endpointKeyBuscado: "cajas.cierre",
                relativeApi: "/cajas/cierre/v2",
                maxPorVuelta: maxPorVuelta);



            return cant;

        }


        /// <summary>
        /// Scans the pending folder for one `endpointKey` and sends up to `maxPorVuelta` matching
        /// files. Only successful POSTs count toward that limit. Failed ones are moved to errors
        /// and the loop goes on, so one pass can POST more than `maxPorVuelta` files when some
        /// fail. The return value is the number sent with a success status.
        /// </summary>
        private static int ProcesarPorTipo(

                string carpetaPendientes,

                string carpetaOk,

                string carpetaErrores,

                string apiBaseCajas,

                string tokenJwt,

                string endpointKeyBuscado,

                string relativeApi,

                int maxPorVuelta)

        {
            // Sorted ascending by last write time, so the oldest file goes first. The list is
            // built once per call, so files moved away during the loop are not looked at again.
            var files = new DirectoryInfo(carpetaPendientes).GetFiles("*.json")
                .OrderBy(f => f.LastWriteTimeUtc)
                .ToList();

            if (files.Count == 0) return 0;

            int enviados = 0;
            foreach (var fi in files)
            {
                if (enviados >= maxPorVuelta) break;


                // Unreadable or unparsable files are moved to errors before the type filter.
                // Whichever kind's pass reaches a broken file first moves it, whatever its real
                // kind. The reason goes into the new file name.
                if (!TryLoadJson(fi.FullName, out var json, out var err))
                { 
                    MoverAErrores(fi, carpetaErrores, "ERR_READJSON_" + SafeToken(err));
                    continue;
                }

                // Filtramos estrictamente por endpointKey
                string tipo = json.Value<string>("endpointKey") ?? json.Value<string>("EndpointKey");
                // The comparison trims and ignores case, so `" CAJAS.APERTURA "` matches
                // `"cajas.apertura"`. A file with neither key property gives null, which compares
                // as `""` and is skipped.
                if (!StringEquals(tipo, endpointKeyBuscado))
                {
                    // NO es de este builder
                    continue;
                }



                // Correlativo para log
                long corr = json.Value<long?>("correlativo")

                         ?? json.Value<long?>("correlativocierre")

                         ?? 0;

                // `corr` is used only for this log line. `correlativo` is preferred, then
                // `correlativocierre`, then 0.
                Helper.Elog($"[CAJAS] POST {endpointKeyBuscado} → {relativeApi} :: file={fi.Name} corr={corr}", false);




                // Construye URL absoluta

                string url = BuildUrl(apiBaseCajas, relativeApi);

                // The body sent is the parsed object written back out by Newtonsoft, not the
                // file's raw text. It still includes `endpointKey`.
                string body = json.ToString();


                // `status` is the HTTP code, or -1 when the request threw before a response
                // arrived.
                var (isOk, status, resp) = PostJson(url, body, tokenJwt);

                if (isOk)

                {
                    // Example: file `a.json` sent as `cajas.cierre` with status 200 becomes
                    // `a_cajas.cierre_ok_200.json` in today's OK subfolder.
                    MoverAOk(fi, carpetaOk, $"{endpointKeyBuscado}_ok_{status}");
                    enviados++;

                }

                else

                {

                    // The error name carries the status plus up to 60 file-name-safe characters of
                    // the response body or exception text.
                    MoverAErrores(fi, carpetaErrores,

                                  $"{endpointKeyBuscado}_ERRHTTP_{status}_" + SafeToken(resp));

                }

            }


            if (enviados > 0)

                Helper.Elog($"[CAJAS] {endpointKeyBuscado} OK = {enviados}", false);


            // A file whose move fails stays in pending and is picked up again by the next pass of
            // its kind.
            return enviados;

        }

        // Lee el JSON reintentando si el archivo está en uso o con acceso denegado.

        private static bool TryLoadJson(string path, out JObject json, out string error, int maxIntentos = 5)
        {
            // Both outs are set first so every return path leaves them defined. `json` is non-null
            // only when the method returns true.
            json = null;
            error = null;

            // Waits grow by 200 ms after each locked or denied attempt: 200, 400, 600, 800, 1000
            // ms. With the default 5 attempts, a file that stays locked costs about 3 seconds
            // before giving up.
            int delay = 200; // ms
            for (int intento = 1; intento <= maxIntentos; intento++)
            {
                try
                {
                    // `FileShare.ReadWrite` lets the read succeed while another process still has
                    // the file open for writing.
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var sr = new StreamReader(fs, System.Text.Encoding.UTF8))
                    {
                        string raw = sr.ReadToEnd();

                        // `JObject.Parse` also throws for valid JSON that is not an object (for
                        // example an array). That falls into the general catch, with no retry.
                        json = JObject.Parse(raw);
                        return true;
                    }
                }
                catch (IOException ex)
                {
                    Helper.Elog($"[CAJAS] Archivo en uso {Path.GetFileName(path)} (intento {intento}/{maxIntentos}): {ex.Message}", false);

                    System.Threading.Thread.Sleep(delay);
                    delay += 200;
                }
                catch (UnauthorizedAccessException ex)
                {
                    Helper.Elog($"[CAJAS] Acceso denegado {Path.GetFileName(path)} (intento {intento}/{maxIntentos}): {ex.Message}", false);
                    System.Threading.Thread.Sleep(delay);
                    delay += 200;
                }
                catch (Exception ex)
                {
                    // Error que NO se resuelve reintentando (JSON inválido, etc.)
                    error = ex.Message;
                    return false;
                }
            }

            // Reached only when every attempt hit a lock or access error. The caller turns this
            // message into the error file suffix.
            error = "No fue posible leer el archivo luego de múltiples reintentos.";
            return false;
        }


        // POST raw JSON
        internal static (bool ok, int status, string resp) PostJson(string url, string json, string jwt)
        {

            try

            {


                // This sets a process-wide `ServicePointManager` value on every call, not just for
                // this request.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;


                // A new client per call, with a 60 second timeout. `.Result` blocks the calling
                // thread until the response body has been read.
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(60);

                    // Encabezados limpios
                    client.DefaultRequestHeaders.Clear();
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    if (!string.IsNullOrWhiteSpace(jwt))
                    {
                        // Soporta token con o sin prefijo "Bearer "
                        string bearer = jwt.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? jwt.Substring("Bearer ".Length) : jwt;
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                    }

                    var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                    var resp = client.PostAsync(url, content).Result;
                    var body = resp.Content.ReadAsStringAsync().Result;
                    if (!resp.IsSuccessStatusCode)
                       Helper.Elog($"POST {url} → {(int)resp.StatusCode}: {body}", false);
                    // Non-success statuses do not throw. The code and body are returned so the
                    // caller can encode them in the error file name.
                    return (resp.IsSuccessStatusCode, (int)resp.StatusCode, body);
                }
            }
            catch (Exception ex)
            {
                Helper.Elog("POST fallo: " + ex.Message, false);
                // -1 marks "no HTTP response", for example a timeout or connection failure.
                return (false, -1, ex.Message);
            }

        }



        // URL helpers

        private static string BuildUrl(string baseUrl, string relative)
        {

            // Exactly one slash joins the parts: base `x/api/` and `/cajas/cierre/v2` give
            // `x/api/cajas/cierre/v2`. A null part counts as empty.
            baseUrl = (baseUrl ?? "").TrimEnd('/');

            relative = (relative ?? "").TrimStart('/');

            return baseUrl + "/" + relative;

        }


        private static void MoverAOk(FileInfo fi, string carpetaOk, string sufijo)
        {

            try

            {
                // Subfolders are named by local date, so each day's processed files are kept
                // separately.
                string hoy = DateTime.Now.ToString("yyyy-MM-dd");
                string carpetaDestino = Path.Combine(carpetaOk, hoy);
                if (!Directory.Exists(carpetaDestino)) Directory.CreateDirectory(carpetaDestino);

                string destino = Path.Combine(
                    carpetaDestino,
                    Path.GetFileNameWithoutExtension(fi.Name) + "_" + sufijo + ".json");

                // File.Move does not overwrite, so a name already used today gets the time added;
                // otherwise the move would fail and the sent file would be posted again next tick.
                if (File.Exists(destino)) destino = Path.Combine(carpetaDestino, Path.GetFileNameWithoutExtension(destino) + "_" + DateTime.Now.ToString("HHmmssfff") + ".json");
                File.Move(fi.FullName, destino);

                Helper.Elog("OK → " + destino, false);

            }

            catch (Exception ex)

            {

                // Failures are only logged, not rethrown. The file then stays in the pending
                // folder.
                Helper.Elog("MoverAOk error: " + ex.Message, false);

            }

        }

        /// <summary>
        /// Same layout and collision rule as `MoverAOk`, but under the error folder. The suffix
        /// holds the failure reason instead of the OK status.
        /// </summary>
        private static void MoverAErrores(FileInfo fi, string carpetaErr, string sufijo)
        {

            try

            {
                string hoy = DateTime.Now.ToString("yyyy-MM-dd");
                string carpetaDestino = Path.Combine(carpetaErr, hoy);
                if (!Directory.Exists(carpetaDestino)) Directory.CreateDirectory(carpetaDestino);

                string destino = Path.Combine(
                    carpetaDestino,
                    Path.GetFileNameWithoutExtension(fi.Name) + "_" + sufijo + ".json");

                // A name already used today gets the time down to milliseconds appended, because
                // `File.Move` will not overwrite.
                if (File.Exists(destino)) destino = Path.Combine(carpetaDestino, Path.GetFileNameWithoutExtension(destino) + "_" + DateTime.Now.ToString("HHmmssfff") + ".json");
                File.Move(fi.FullName, destino);

                Helper.Elog("FAILED → " + destino, false);

            }

            catch (Exception ex)

            {

                // A failed move is only logged, so the file stays in pending and its pass will
                // read it again next tick.
                Helper.Elog("MoverAErrores error: " + ex.Message, false);

            }

        }


        /// <summary>
        /// Makes text usable inside a file name. Characters the OS forbids in file names are
        /// dropped, the result is cut to `max` characters, and null or empty text becomes `"NA"`.
        /// </summary>
        private static string SafeToken(string s, int max = 60)

        {

            if (string.IsNullOrEmpty(s)) return "NA";

            s = new string(s.Where(ch => !Path.GetInvalidFileNameChars().Contains(ch)).ToArray());

            return s.Length > max ? s.Substring(0, max) : s;

        }


        private static bool StringEquals(string a, string b)

        {

            // Null is treated as empty, so two missing values compare equal.
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        }

    }

}
