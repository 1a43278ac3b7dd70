/*
 * Reads the client claims from a cleaned token. The converter extracts and decodes the payload,
 * Newtonsoft maps the JSON onto ObusTokenV2ClientData, and any failure is printed to the console
 * instead of being thrown.
 */
using Newtonsoft.Json;
using ElraRa.ObusToken;
using ElraRa.Util;
using System;

namespace ElraRa.Models.Services
{
    public class ObusTokenV2ClientDataProvider
    {

        public static ObusTokenV2ClientData Get(string cleanToken)
        {
            ObusTokenV2ClientData obusTokenV2ClientData = null;

            try
            {
                if( !ObusTokenV2Converter.TryExtractPayload(cleanToken, out string payload) ) throw new Exception("No se pudo extraer payload.");
                
                obusTokenV2ClientData = JsonConvert.DeserializeObject<ObusTokenV2ClientData>(payload);
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
            }

            // A failed extraction, bad JSON or a JSON null all end here as a fresh object with
            // empty lists, so callers never receive null.
            return obusTokenV2ClientData ?? new ObusTokenV2ClientData();
        }

    }
}
