/*
 * Reads the user claims from a cleaned token by decoding its payload as a Usuario. Failures are
 * logged to the console, and a wrapper object is always returned.
 */
using Newtonsoft.Json;
using ElraRa.ObusToken;
using ElraRa.Util;
using System;

namespace ElraRa.Models.Services
{
    public class ObusTokenV2UserDataProvider
    {
        public static ObusTokenV2UserData Get(string cleanToken)
        {
            ObusTokenV2UserData obusTokenV2UserData = new ObusTokenV2UserData();

            try
            {
                if( !ObusTokenV2Converter.TryExtractPayload(cleanToken, out string payload) ) throw new Exception("No se pudo extraer payload.");

                Usuario usuario = JsonConvert.DeserializeObject<Usuario>(payload);

                // If the payload is the JSON literal null, the default Usuario created with the
                // wrapper is kept, so the result never holds a null Usuario.
                if (usuario != null) obusTokenV2UserData.Usuario = usuario;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
            }

            return obusTokenV2UserData;
        }
    }
}
