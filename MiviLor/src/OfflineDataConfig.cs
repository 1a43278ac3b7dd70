/*
 * Configuration deserialized from JSON by OfflineDataHandler.GetOfflineDataConfig, which returns
 * null when reading fails.
 */
namespace MiviLor
{
    public class OfflineDataConfig
    {
        public string RutEmpresa { get; set; }
        public string ConexionMaestra { get; set; }
    }
}
