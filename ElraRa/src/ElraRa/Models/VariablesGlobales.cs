/*
 * Holds two process-wide static strings that any code may read or overwrite.
 */
namespace ElraRa.Models
{
    public class VariablesGlobales
    {
        public static string Token { get; set; }
        public static string Cadena { get; set; }
    }
}
