using System;
using System.IO;

using Newtonsoft.Json;

namespace MiviLor
{
    public static class OfflineDataHandler
    {

        /// <summary>
        /// Metodo que devuelve un representante de los datos de los DTE's que quedaron
        /// en cache como DTE's pendientes de envio
        /// </summary>
        /// <param name="datosPeldarexPath">Uri con la ubicacion del archivo</param>
        /// <param name="error">Opcional, mensaje de error si ocurre una excepcion</param>
        /// <returns>Objeto</returns>
        public static OfflineDataDto GetOfflineDataDto(Uri datosPeldarexPath, out string error)
        {
            // Stays null when reading or parsing fails, so callers must check for null and not
            // just the error text.
            OfflineDataDto infoFinal = null;
            // Empty means no exception was raised. A file holding only JSON null still returns
            // null with this empty.
            error = "";
            try
            {
                // This is inside the try, so a missing file, a bad path or a null Uri ends up in
                // error instead of being thrown.
                string json = File.ReadAllText(datosPeldarexPath.LocalPath);
                infoFinal = JsonConvert.DeserializeObject<OfflineDataDto>(json);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return infoFinal;
        }

        /// <summary>
        /// Metodo que retorna la clase que representa la configuracion que
        /// necesita el aplicativo para poder funcionar
        /// </summary>
        /// <param name="datosPeldarexPath">Uri con la ubicacion del archivo</param>
        /// <param name="error">Opcional, mensaje de error si ocurre una excepcion</param>
        /// <returns>Objeto</returns>
        public static OfflineDataConfig GetOfflineDataConfig(Uri datosPeldarexPath, out string error)
        {
            // Same contract as GetOfflineDataDto: null plus a message on failure, and the object
            // with an empty message on success.
            OfflineDataConfig infoFinal = null;
            error = "";
            try
            {
                string json = File.ReadAllText(datosPeldarexPath.LocalPath);
                infoFinal = JsonConvert.DeserializeObject<OfflineDataConfig>(json);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return infoFinal;
        }

        /// <summary>
        /// Metodo que grabara en disco cualquier objeto que se le envié, lo
        /// hara en formato JSON generando un archivo plano
        /// </summary>
        /// <param name="targetPath"></param>
        /// <param name="objeto"></param>
        /// <returns>True si la operacion se realizo normalmente</returns>
        public static bool WriteClassLikeJsonToDisc(Uri targetPath, object objeto)
        {
            // A null object serializes to the text null, so the result check below still passes
            // for it.
            string json = JsonConvert.SerializeObject(objeto, Formatting.Indented);
            // This replaces an existing file completely. IO exceptions are not caught here and
            // reach the caller.
            File.WriteAllText(targetPath.LocalPath, json);
            // True for any serialized text longer than one character, for example 2 for an empty
            // object "{}".
            return json.Length > 1;
        }
    }
}
