namespace ElraRa
{
    /// <summary>
    /// Consultas SQL de los envíos. Cada valor va como parámetro (@rut, @tipo, @folio) y el
    /// llamador lo enlaza con AddWithValue.
    /// </summary>
    public static class Queries
    {
        /// <summary>
        /// Devuelve una fila (codigo, numdoc, mensaje) y luego actúa: 1 el DTE no existía y se
        /// inserta; 2 existía rechazado (estado 5) y se reemplaza; 0 existía en otro estado y no se toca.
        /// </summary>
        public static string GuardarDteHaciaGlobal(string rut)
        {
            return @"
SELECT CASE WHEN NOT EXISTS (SELECT 1 FROM contribbydte WHERE rut = @rut AND tipo_sii = @tipo_sii AND numdoc = @numdoc) THEN 1
            WHEN EXISTS (SELECT 1 FROM contribbydte WHERE rut = @rut AND tipo_sii = @tipo_sii AND numdoc = @numdoc AND estado_sii = 5) THEN 2
            ELSE 0 END AS codigo,
       @numdoc AS numdoc,
       NULL AS mensaje;
DELETE FROM contribbydte WHERE rut = @rut AND tipo_sii = @tipo_sii AND numdoc = @numdoc AND estado_sii = 5;
INSERT INTO contribbydte (rut, tipo_sii, numdoc, estado_sii, dte_xml, trackid, dte_hash, correo_com, fecha_emision, nombre_formato_impresion)
SELECT @rut, @tipo_sii, @numdoc, @estado_sii, @dte_xml, @trackid, @dte_hash, @correo_com, @fecha_emision, @nombre_formato_impresion
WHERE NOT EXISTS (SELECT 1 FROM contribbydte WHERE rut = @rut AND tipo_sii = @tipo_sii AND numdoc = @numdoc);";
        }

        /// <summary>
        /// Marca el DTE como rechazado (estado 5) en la base maestra del cliente.
        /// </summary>
        public static string NotificarRechazoVenDte(string tipo, string folio)
        {
            return "UPDATE VenDte SET estado_sii = 5 WHERE tipo_dte = @tipo AND folio = @folio;";
        }

        /// <summary>
        /// Devuelve 1 si algún estado de VenDte difiere del de facturas.dbo.contribbydte para el rut,
        /// y copia esos estados a VenDte; 0 si no hay diferencias.
        /// </summary>
        public static string ActualizarEstadoVenDte(string rut)
        {
            return @"
SELECT CASE WHEN EXISTS (SELECT 1 FROM VenDte v
                         INNER JOIN facturas.dbo.contribbydte c ON c.tipo_sii = v.tipo_dte AND c.numdoc = v.folio
                         WHERE c.rut = @rut AND c.estado_sii <> v.estado_sii) THEN 1 ELSE 0 END;
UPDATE VenDte SET estado_sii = (SELECT c.estado_sii FROM facturas.dbo.contribbydte c
                                WHERE c.rut = @rut AND c.tipo_sii = VenDte.tipo_dte AND c.numdoc = VenDte.folio)
WHERE EXISTS (SELECT 1 FROM facturas.dbo.contribbydte c
              WHERE c.rut = @rut AND c.tipo_sii = VenDte.tipo_dte AND c.numdoc = VenDte.folio AND c.estado_sii <> VenDte.estado_sii);";
        }
    }
}
