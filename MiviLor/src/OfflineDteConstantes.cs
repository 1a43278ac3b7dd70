namespace MiviLor
{
    /// <summary>
    /// These are const values, so they are copied into every assembly that uses them at compile
    /// time. Changing one requires rebuilding all users.
    /// </summary>
    public static class OfflineDteConstantes
    {
        /// <summary>
        /// Ruta raiz que almacena todos los datos de la aplicacion
        /// principal
        /// </summary>
        public const string PathRaiz = @"C:\PeldarexDTE\Offline";

        /// <summary>
        /// Ruta de DTE's pendientes
        /// </summary>
        public const string PathPendiente = @"C:\PeldarexDTE\Offline\0_Pendientes";

        /// <summary>
        /// Ruta de DTE's en proceso de envio
        /// </summary>
        public const string PathEnProcesoEnvio = @"C:\PeldarexDTE\Offline\1_EnProceso";

        /// <summary>
        /// Ruta Json Temporal de Almacenamiento
        /// </summary>
        public const string PathAlmacen = @"C:\PeldarexDTE\Offline\5_JsonAlmacen";

        /// <summary>
        /// Ruta Json de DTE's pendientes
        /// </summary>
        public const string PathAlmacenJsonPendientes = @"C:\PeldarexDTE\Offline\4_Json";

        /// <summary>
        /// Ruta de log
        /// </summary>
        public const string PathLog = @"C:\PeldarexDTE\Offline\Log";

        /// <summary>
        /// Ruta de estado
        /// </summary>
        public const string PathStatus = @"C:\PeldarexDTE\Offline\Estado";

        /// <summary>
        /// Nombre del archivo de configuracion del aplicativo
        /// </summary>
        public const string NombreArchivoConfiguracion = "config.peldarex";

        /// <summary>
        /// Nombre del servidor pipe, no cambiar, no cambiar. No cambiar.
        /// </summary>
        public const string NameServer = "ElraRaServer";

        /// <summary>
        /// Comando que espera respuesta del server informando su estado
        /// </summary>
        public const string ComandoEstado = "ESTADO";

        /// <summary>
        /// Comando que genera un reporte hacia el servidor con errores
        /// </summary>
        public const string ComandoReporte = "REPORTE";

        /// <summary>
        /// Comando que inicia un proceso de intento de envio de DTE's
        /// pendientes
        /// </summary>
        public const string ComandoIniciar = "INICIAR";

        /// <summary>
        /// Comando que detiene el servidor hosting
        /// </summary>
        public const string ComandoDetener = "DETENER";

        /// <summary>
        /// Comando que informa sobre documentos en proceso de envio pero que aun
        /// no se han enviado
        /// </summary>
        public const string ComandoDteEnProcesoSinEnviar = "ESTADO_DTE_EN_PROCESO";


        /// <summary>
        /// Comando que borra el log de conexiones a maestras
        /// </summary>
        public const string ComandoLimpiarLogCnxMaestras = "REINICIAR_LOG_CONEXIONES_MAESTRAS";

        /// <summary>
        /// Url de API
        /// </summary>
        public const string ApiUrl = "https://api13.erp.example/peldarex/facturacion/dteoffline/emitir";
    }
}
