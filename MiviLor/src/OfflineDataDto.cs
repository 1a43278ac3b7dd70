using System;

namespace MiviLor
{
    /// <summary>
    /// Clase que representa DTE's capturados en cache y que basicamente corresponden a DTE's
    /// que no pudieron ser emitidos oportunamente porque no se logro ubicar el proveedor de timbraje
    /// programado
    /// </summary>
    public class OfflineDataDto
    {
        /// <summary>
        /// Deserialized by property name, so a renamed property stays at its default (0, null or
        /// DateTime.MinValue) for files already written.
        /// </summary>
        public int TipoDte { get; set; }
        public string Folio { get; set; }
        public DateTime FechaEmision { get; set; }
        public string CorreoComercial { get; set; }
        public string NombreFormato { get; set; }
        public string Hash { get; set; }
        public string PathDte { get; set; }
        public string A { get; set; }
        public string B { get; set; }
    }
}
