/*
 * Unwraps a JSON-wrapped bearer token into a bare token, then Base64Url-decodes its middle
 * dot-separated segment as UTF-8. Each method reports its outcome as a bool and logs exceptions.
 */
using System;

namespace ElraRa.Util
{
    public static class ObusTokenV2Converter
    {
        public static bool TryFormatRawTokenV2(string rawToken, out string cleanToken)
        {
            cleanToken = "";
            try
            {
                // Only input starting with the 17-character bearer_token prefix is unwrapped, and
                // every copy of that prefix and of the closing quote-brace is removed. Any other
                // input leaves the token empty and returns false.
                if( rawToken.Length > 17 && rawToken.Substring( 0, 17 ).Equals("{\"bearer_token\":\"") )
                {
                    cleanToken = rawToken.Replace("{\"bearer_token\":\"", "").Replace("\"}", "");
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("Error al convertir token de base64Url a base64. " + exception.Message);
            }
            return cleanToken != null && cleanToken.Length > 1;
        }

        public static bool TryExtractPayload(string cleanToken, out string payload)
        {
            payload = "";
            try
            {
                var arr = cleanToken.Split('.');
                // The token must split into exactly three parts, as in header.payload.signature.
                // Any other count is logged, leaves payload empty and returns false.
                if (arr == null || arr.Length != 3) throw new Exception("No se pudo extraer el payload del token limpio.");
                payload = Base64Formatter.Base64UrlDecodeToString( arr[1], "utf-8" );
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message ?? "");
            }
            return payload != null && payload.Length > 0;
        }
    }
}
