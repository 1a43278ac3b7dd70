/*
 * Runs a tray-resident form that moves offline documents from local folders to remote storage in
 * one of two modes, chosen when sending starts. On load it creates the working folders, hides
 * itself behind the tray icon, starts a named-pipe command server and a watcher for the document
 * in process, then checks the stored connection string and token; if both pass, sending starts,
 * otherwise a background loop warns every five minutes until they do. In JSON mode the work goes
 * to FuncGlobales monitors that post folder contents to an API; otherwise two loops push pending
 * files through an in-process folder into a global database and refresh statuses per master
 * database. The Status property is the stop signal read by the send, status-refresh and warning
 * loops, and the tray menu, pipe commands and close handling all switch it, while report builders
 * count and list files in the same folders.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElraRa.Models;
using System.Linq;
using MiviLor;
using PeldarexUtilesCSharp.Encrypt;
using System.Data.SqlClient;
using System.Data;
using System.Diagnostics;


namespace ElraRa
{
    public partial class FrmMenuPrincipal : Form
    {
        /// <summary>
        /// Win32 call used by ShowReport and ShowReportJson with command 1 (show normally) so the
        /// report window is shown in its normal state even when it was minimized.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")]
        public static extern bool ShowWindowAsync(HandleRef hWnd, int nCmdShow);

        /// <summary>
        /// Menu caption text doubles as state: MenuStrip1_ItemClicked compares the button text with
        /// these two constants to choose start or stop, so they must match what the Status setter
        /// writes.
        /// </summary>
        const string _iniciar = "Iniciar";

        const string _detener = "Detener";

        /// <summary>
        /// Pause in milliseconds (10 seconds) after each SqlException before the three database
        /// methods retry.
        /// </summary>
        const int SLEEP_TIME = 10000;

        /// <summary>
        /// Cap on SqlException attempts that applies only to GuardarDteHaciaGlobal;
        /// ActualizarEstadosVenDte and NotificarRechazoVenDte keep retrying until they finish or
        /// Status becomes STOPPED.
        /// </summary>
        const int MAXIMUM_TRY = 5;

        /// <summary>
        /// Maps an encrypted key (passed on as cypherRut) to an encrypted master-database
        /// connection string. It is loaded from the log file when database mode starts, grown by
        /// UpdateDteGlobal and walked by UpdateVenDte on another thread, which is why the add and
        /// the indexed read both lock it. In JSON mode it stays null, and StopServiceUpdateGlobalBd
        /// substitutes an empty dictionary when saving.
        /// </summary>
        Dictionary<string, string> _dictMastersConnections;
        /// <summary>
        /// Task handles are kept in fields so StartTask can refuse to launch a second copy of a
        /// loop while the first is still running.
        /// </summary>
        Task _taskUpdateDteBdGlobal;
        Task _taskPipeServer;
        Task _taskUpdateVenDte;
        Task _taskCensusDteInProccess;
        /// <summary>
        /// Background loops run this through Invoke because form and tray controls may only be
        /// changed on the thread that created them.
        /// </summary>
        Action _actionHideForm;
        Action _actionShowReport;
        /// <summary>
        /// Report builders handed to the report window: FuncGetReport describes the database-mode
        /// folders, FuncGetReportV2 the JSON and cash-register folders; ShowReport picks one by
        /// envioJson.
        /// </summary>
        public Func<string> FuncGetReport;
        public Func<string> FuncGetReportV2;
        Task _taskAdvertenciaConfig;
        /// <summary>
        /// Only two states exist, and a new form starts in STOPPED until Load switches it to
        /// IN_EXECUTION.
        /// </summary>
        enum enumStatus
        {
            IN_EXECUTION,
            STOPPED
        }

        FuncGlobales funcGlobales = new FuncGlobales();
        VariablesGlobales variablesGlobales = new VariablesGlobales();

        /// <summary>
        /// Re-entry flag for UpdateDteGlobal, set while a pass runs and cleared in its finally
        /// block; a pass that finds it already set makes that loop return.
        /// </summary>
        bool _procesandoDteGlobal = false;

        /// <summary>
        /// Key given to FuncGlobales to decrypt the stored connection string and token in
        /// EvaluarYArrancar and LoopAdvertenciaConfig.
        /// </summary>
        internal const string secret = "<encryption-key>";

        /// <summary>
        /// Windows sends WM_QUERYENDSESSION (0x0011) to each top-level window when the session is
        /// ending.
        /// </summary>
        static int WM_QUERYENDSESSION = 0x0011; // Código del mensaje de Windows para cerrar la sesión

        /// <summary>
        /// Static so it survives for the life of the process; WndProc sets it and
        /// FrmMenuPrincipal_FormClosing reads it, and nothing resets it.
        /// </summary>
        static bool systemShutdown = false; // Indica si se está cerrando el sistema

        /// <summary>
        /// Sees every message before default handling; it only records session end and still passes
        /// the message to base so Windows gets its normal answer.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_QUERYENDSESSION)
            {
                systemShutdown = true;
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Backing value for Status; the setter also rewrites the start/stop menu caption so the
        /// caption always reflects the last state written.
        /// </summary>
        enumStatus _status = enumStatus.STOPPED;
        enumStatus Status
        {
            get => _status;
            set
            {
                _status = value;

                if (value == enumStatus.STOPPED)
                {
                    this.btnIniciarDetener.Text = _iniciar;
                }
                else if (value == enumStatus.IN_EXECUTION)
                {
                    this.btnIniciarDetener.Text = _detener;
                }
            }
        }

        /// <summary>
        /// Zero means no delayed-send notice is pending; otherwise CensusDteInProccess stores the
        /// day of the month on which the next 24-hour notice fires, and the ESTADO_DTE_EN_PROCESO
        /// pipe command answers true whenever it is non-zero.
        /// </summary>
        private int documentInProccess = 0;
        /// <summary>
        /// Time of the last successful status refresh per key of _dictMastersConnections;
        /// UpdateVenDte uses it to refresh each key at most once every 10 minutes, and
        /// FuncGetReport prints its first entry.
        /// </summary>
        private Dictionary<string, DateTime> _dictLastUpdateVenDte = new Dictionary<string, DateTime>();

        /// <summary>
        /// Database-mode queue: files wait in the pending folder, UpdateDteGlobal moves them one at
        /// a time into the in-process folder and handles only the first file found there.
        /// </summary>
        private string _pathPendiente = @"C:\PeldarexDTE\Offline\0_Pendientes";
        private string _pathEnProcesoEnvio = @"C:\PeldarexDTE\Offline\1_EnProceso";

        /// <summary>
        /// Archive where UpdateDteGlobal moves each handled file, renamed with an Ok or ErrorN
        /// prefix plus the time; it is the same folder as _pathJsonAlmacen, whose dated subfolders
        /// hold JSON successes.
        /// </summary>
        private string _pathAlmacen = @"C:\PeldarexDTE\Offline\5_JsonAlmacen";

        private string _pathLog = @"C:\PeldarexDTE\Offline\Log";
        /// <summary>
        /// Persisted copy of _dictMastersConnections, read when database mode starts and rewritten
        /// on each new key, on stop and on the reset pipe command.
        /// </summary>
        private string _pathLogConnectionsMasterDb = Path.Combine(@"C:\PeldarexDTE\Offline\Log", "configA.peldarex");
        /// <summary>
        /// Holds a "type;folio;timestamp" record of the document CensusDteInProccess last saw in
        /// process, so the time it has been stuck survives restarts.
        /// </summary>
        private string _pathLogCurrentProccessFile = Path.Combine(@"C:\PeldarexDTE\Offline\Log", "InProccessFile.peldarex");

        /// <summary>
        /// JSON-mode queue watched by the FuncGlobales monitor; its file count and file ages feed
        /// the V2 report and the 24h and 48h pipe checks.
        /// </summary>
        private string _pathJson = @"C:\PeldarexDTE\Offline\4_Json";
        public string _pathJsonAlmacen = @"C:\PeldarexDTE\Offline\5_JsonAlmacen";
        public string _pathJsonAlmacenErrores = @"C:\PeldarexDTE\Offline\6_JsonAlmacenErrores";

        /// <summary>
        /// Cash-register JSON flow: pending files in 7_Cajas, failures under dated subfolders of
        /// the errors folder, successes under dated subfolders of the OK folder.
        /// </summary>
        public string _pathJsonCajasAlmacenErrores = @"C:\PeldarexDTE\Offline\8_JsonCajasAlmacenErrores";
        public string _pathJsonCajasPendientes = @"C:\PeldarexDTE\Offline\7_Cajas";
        // OK movidos de 7_Cajas
        public string _pathJsonCajasOk = @"C:\PeldarexDTE\Offline\9_JsonCajasAlmacenOk";

        /// <summary>
        /// Built once when the form is constructed, using the servidorGlobal app setting or a fixed
        /// default host when the setting is absent; only GuardarDteHaciaGlobal uses it.
        /// </summary>
        private string _globalConnection = Helper.ConstruirCadenaConexion("<password>", ConfigurationManager.AppSettings["servidorGlobal"] ?? "dbserver.example,5001", "facturas", "<user>");
        /// <summary>
        /// Both are filled by EvaluarYArrancar or LoopAdvertenciaConfig and, in JSON mode, written
        /// back by FuncGlobales when the user confirms closing.
        /// </summary>
        private string token = null;
        private string cadenaConexion = null;
        /// <summary>
        /// Seconds between scans passed to the JSON document monitor.
        /// </summary>
        private int intervalInSeconds = 60;
        /// <summary>
        /// API endpoints come from app settings when present, with fixed defaults otherwise.
        /// </summary>
        private string apiUrl = ConfigurationManager.AppSettings["apiUrl"] ?? "https://api.example/peldarex/facturacion/dteoffline/emitir";
        /// <summary>
        /// Set by IniciarEnvio from the database each time sending starts; it selects the sending
        /// mode, the report layout and whether the token and string are saved on close.
        /// </summary>
        private bool envioJson = false;
        private string apiBaseCajas = ConfigurationManager.AppSettings["apiBaseCajas"] ?? "https://api.example/peldarex/autoservicio";
        /// <summary>
        /// Volatile because the UI, pipe and warning threads all read and write these guard flags;
        /// they keep a second warning loop or a second send start from being launched.
        /// </summary>
        private volatile bool _advertenciaActiva = false;
        private volatile bool _envioIniciado = false;

        /// <summary>
        /// The designer makes the tray icon visible and the form fully transparent; the icon is
        /// hidden here and shown again by _actionHideForm once Load has hidden the form.
        /// </summary>
        public FrmMenuPrincipal()
        {
            InitializeComponent();
            this.notifyIcon1.Visible = false;
        }

        /// <summary>
        /// Order matters: folders must exist before any loop touches them, Status must be
        /// IN_EXECUTION before the loops start because they exit on STOPPED, and the pipe server
        /// and census watcher start whether or not configuration is valid.
        /// </summary>
        private void FrmMenuPrincipal_Load(object sender, EventArgs e)
        {
            try
            {
                InicializarDirectorios();

                Status = enumStatus.IN_EXECUTION;

                // Placeholders {0} to {4} follow the order of the args array built below.
                FuncGetReport = () =>
                {
                    string sReport = @"
                1. ESTADO ACTUAL:           {0} 

                2. CANT. DTEs POR ENVIAR:   {1} 

                3. DTE EN PROCESO DE ENVIO: {2}

                4. ULTIMA ACTUALIZACIÓN VENDTE: {3}

                5. ULTIMOS ENVIADOS:

                   {4} 
                ";

                    // On an empty dictionary FirstOrDefault yields a default pair whose Value is
                    // DateTime.MinValue, so item 4 prints that minimum date rather than a blank.
                    object[] args = new object[] { ObtenerEstado(),
                    ObtenerCantDtePorEnviar(),
                    ObtenerDteEnProceso(),
                    this._dictLastUpdateVenDte?.FirstOrDefault().Value.ToString("dd-MM-yy hh:mm tt"),
                    ObtenerUltimosEnvios()};

                    string reporte = string.Format(sReport, args);
                    return reporte;
                };

                // Builds the JSON-mode report each time the window refreshes; a throwaway
                // FrmReporteVentana is created only for its ObtenerUltimosEnviosJson listing of
                // the archive's dated success folder.
                FuncGetReportV2 = () =>
                    {
                        // Crear la ventana y asignarle la funcion GetStateApp
                        FrmReporteVentana ventana = new FrmReporteVentana(FuncGetReportV2);

                        var ultimosEnviosReporte = ventana.ObtenerUltimosEnviosJson(_pathJsonAlmacen);

                        // Today's errors folder is named by the yyyy-MM-dd pattern and is created
                        // here because ObtenerCantDteError lists it with DirectoryInfo.GetFiles,
                        // which throws for a missing folder.
                        string pathJsonAlmacenErroresHoy = Path.Combine(_pathJsonAlmacenErrores, DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(pathJsonAlmacenErroresHoy)) Directory.CreateDirectory(pathJsonAlmacenErroresHoy);

                        string pathCajasErroresHoy = Path.Combine(_pathJsonCajasAlmacenErrores, DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(pathCajasErroresHoy)) Directory.CreateDirectory(pathCajasErroresHoy);
                        // Only the OK base folder is ensured; when today's subfolder does not
                        // exist yet, ObtenerUltimosEnviosCajas reports that there were no sends
                        // today.
                        if (!Directory.Exists(_pathJsonCajasOk)) Directory.CreateDirectory(_pathJsonCajasOk);

                        var ultimosCajas = ObtenerUltimosEnviosCajas(_pathJsonCajasOk);

                        // Items 2 and 3 both read _pathJson: item 2 counts every file there, item
                        // 3 only the *.json files.
                        string reporte = $@"
                    1. ESTADO ACTUAL: {ObtenerEstado()} 

                    === DTE ===
                    2. DTE por enviar:                {ObtenerCantDtePorEnviarv2()}
                    3. DTE en proceso de envío:       {ContarPendientesPorEnviarJson(_pathJson)}
                    4. DTE con problemas de envío:    {ObtenerCantDteError(pathJsonAlmacenErroresHoy)}
                    5. Últimos DTE enviados:
                    {ultimosEnviosReporte}

                    === CAJAS ===
                    6. CAJAS por enviar:              {ObtenerCantCajasPorEnviar(_pathJsonCajasPendientes)}
                    7. CAJAS con problemas de envío:  {ObtenerCantCajasError(pathCajasErroresHoy)}
                    8. Últimas CAJAS enviadas:             
                    {ultimosCajas}
                    ";

                        return reporte;
                    };

                // Hides the window, removes it from the taskbar and shows the tray icon; it runs
                // once here and again on the UI thread at the start of every UpdateDteGlobal pass.
                _actionHideForm = () =>
                {
                    this.Hide();
                    this.ShowInTaskbar = false;
                    this.notifyIcon1.Visible = true;
                };
                _actionHideForm();

                // Wraps ShowReport so the pipe thread can run it on the UI thread through Invoke.
                _actionShowReport = () =>
                {
                    ShowReport();
                };

                // Both loops run forever and never check Status, so pipe commands and the
                // stuck-document notices keep working while sending is stopped.
                StartTask(ref _taskPipeServer, PipeServerJson);

                StartTask(ref _taskCensusDteInProccess, CensusDteInProccess);

                // Starts sending or the warning loop depending on whether the stored token and
                // connection string pass validation.
                EvaluarYArrancar();
            }
            catch (Exception ex)
            {
                // Also catches the exception rethrown by InicializarDirectorios; the form then
                // stays hidden with nothing started after the failing step.
                Helper.Elog("Error en FrmMenuPrincipal_Load: " + ex.Message, false);
            }
        }

        // ===== CAJAS: CONTEO "POR ENVIAR" (archivos JSON en pathPendientesCajas) =====
        private string ObtenerCantCajasPorEnviar(string pathPendientesCajas)
        {
            try
            {
                // Returns "0" as text for a blank or missing path and on any error, so the report
                // never shows an exception; only *.json files in the top folder are counted.
                if (string.IsNullOrWhiteSpace(pathPendientesCajas)) return "0";
                if (!Directory.Exists(pathPendientesCajas)) return "0";

                int count = Directory.GetFiles(pathPendientesCajas, "*.json").Length;
                return count.ToString();
            }
            catch (Exception ex)
            {
                Helper.Elog("[CAJAS] Error al contar pendientes: " + ex.Message, false);
                return "0";
            }
        }

        private string ObtenerCantCajasError(string folderErroresHoy)
        {
            // Same rules as ObtenerCantCajasPorEnviar, applied to the dated errors folder passed
            // in.
            try
            {
                if (string.IsNullOrWhiteSpace(folderErroresHoy)) return "0";
                if (!Directory.Exists(folderErroresHoy)) return "0";

                int count = Directory.GetFiles(folderErroresHoy, "*.json").Length;
                return count.ToString();
            }
            catch (Exception ex)
            {
                Helper.Elog("[CAJAS] Error al contar errores: " + ex.Message, false);
                return "0";
            }
        }

        // ===== CAJAS: ÚLTIMOS OK (carpeta OK del día) =====
        // Lee JSON y usa endpointKey + correlativo, junto a la hora de escritura del archivo.
        // Sin depender del nombre del archivo.
        private string ObtenerUltimosEnviosCajas(string okBaseDir)
        {
            // Produces one of three plain messages instead of a table: no base folder or no files
            // today, or a read failure logged and reported as unreadable.
            try
            {
                if (string.IsNullOrWhiteSpace(okBaseDir) || !Directory.Exists(okBaseDir))
                    return "No se encontraron envíos de CAJAS OK.\r\n";

                // carpeta del día (misma lógica que usas con OK)
                string hoy = DateTime.Now.ToString("yyyy-MM-dd");
                // Looks only in today's yyyy-MM-dd subfolder of the OK base, so sends from earlier
                // days never appear.
                string folderHoy = System.IO.Path.Combine(okBaseDir, hoy);

                if (!Directory.Exists(folderHoy))
                    return "No hay envíos de CAJAS OK hoy.\r\n";

                // ✅ saco por LastWriteTime (real), pero vuelvo a formatear hora con LocalTime
                var files = new DirectoryInfo(folderHoy)
                    .GetFiles("*.json")
                    .OrderByDescending(f => f.LastWriteTime)
                    .Take(20)
                    .ToArray();

                if (files.Length == 0)
                    return "No hay envíos de CAJAS OK hoy.\r\n";

                // Columns are padded to 28 and 14 characters; PadRight never truncates, so a
                // longer endpoint key pushes the later columns to the right on that row.
                var sb = new System.Text.StringBuilder();

                // header tipo tabla
                sb.AppendLine(
                    "ENDPOINT".PadRight(28) +
                    "CORRELATIVO".PadRight(14) +
                    "HORA");

                // The defaults "NA" and "0" stay when a file cannot be parsed, so a broken file
                // still produces a row with its write time.
                foreach (var f in files)
                {
                    string endpoint = "NA";
                    string corr = "0";

                    // ✅ tomamos hora real desde el archivo (sin UTC)
                    string hora = f.LastWriteTime.ToString("HH:mm");

                    try
                    {
                        string json = File.ReadAllText(f.FullName, System.Text.Encoding.UTF8);
                        var obj = JObject.Parse(json);

                        // A missing endpointKey falls back to "NA"; a non-string value makes the
                        // cast throw, which the per-file catch logs.
                        endpoint = ((string)obj["endpointKey"] ?? "NA").Trim();

                        // Uses correlativo when present and correlativocierre otherwise, printing
                        // the token's text as it appears.
                        var corrToken = (obj["correlativo"] ?? obj["correlativocierre"]);
                        if (corrToken != null) corr = corrToken.ToString();
                    }
                    catch (Exception ex)
                    {
                        Helper.Elog("[CAJAS] Error leyendo OK " + f.Name + ": " + ex.Message, false);
                    }

                    sb.AppendLine(
                        endpoint.PadRight(28) +
                        corr.PadRight(14) +
                        hora);
                }

                // Up to 20 rows, newest write time first, after the header row.
                return sb.ToString();
            }
            catch (Exception ex)
            {
                Helper.Elog("[CAJAS] Error al obtener últimos OK: " + ex.Message, false);
                return "No se pudieron leer los envíos de CAJAS.\r\n";
            }
        }

        /// <summary>
        /// CreateDirectory does nothing for a folder that already exists and also creates missing
        /// parent folders; a failure is logged and rethrown so Load stops before starting any loop.
        /// </summary>
        private void InicializarDirectorios()
        {
            try
            {
                // Crear directorios si no existen
                Directory.CreateDirectory(_pathPendiente);
                Directory.CreateDirectory(_pathEnProcesoEnvio);
                Directory.CreateDirectory(_pathAlmacen);
                Directory.CreateDirectory(_pathLog);
                Directory.CreateDirectory(_pathJson);
                Directory.CreateDirectory(_pathJsonAlmacen);
                Directory.CreateDirectory(_pathJsonAlmacenErrores);

                Directory.CreateDirectory(_pathJsonCajasAlmacenErrores);
                Directory.CreateDirectory(_pathJsonCajasPendientes);
                Directory.CreateDirectory(_pathJsonCajasOk);

                Helper.Elog("Directorios inicializados correctamente.", false);
            }
            catch (Exception ex)
            {
                Helper.Elog("Error al inicializar los directorios: " + ex.Message, false);
                throw;
            }
        }

        /// <summary>
        /// Asks for confirmation with No as the default button; on Yes it stops the service, which
        /// shows its own message box, then in JSON mode saves the token and connection string
        /// before the form closes. During session end no question is asked, nothing is stopped and
        /// nothing is saved.
        /// </summary>
        private void FrmMenuPrincipal_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Si se está cerrando la sesión de Windows, no se pregunta.
            if (!systemShutdown)
            {
                var confirmResult = MessageBox.Show("Si cierra esta aplicación sus archivos DTE no se enviarán al SII correctamente." +
                    " ¿Deseas continuar y cerrar aplicación ElraRa?",
                                     "ElraRa",
                                     MessageBoxButtons.YesNo,
                                     MessageBoxIcon.Warning,
                                     MessageBoxDefaultButton.Button2);

                if (confirmResult == DialogResult.Yes)
                {
                    StopServiceUpdateGlobalBd();
                    
                    // Guardar la cadena cifrada sólo al aceptar el cierre.
                    if (envioJson)
                    {
                        if (cadenaConexion != "" && token != "")
                        {
                            FuncGlobales.GuardarTokenYCadena(token, cadenaConexion, null);
                        }
                    }
                }
                else
                {
                    e.Cancel = true; // Detenemos el cierre
                }
            }
        }

        /// <summary>
        /// Status is set first so the loops and the warning loop started by EvaluarYArrancar do not
        /// exit at once; if sending is already running, IniciarEnvio returns without doing
        /// anything.
        /// </summary>
        public void StartServiceUpdateGlobalBd()
        {
            Status = enumStatus.IN_EXECUTION;

            EvaluarYArrancar();
        }

        /// <summary>
        /// Rereads and decrypts both values from storage on each call, so configuration saved
        /// through the menu forms is used on the next start.
        /// </summary>
        private void EvaluarYArrancar()
        {
            cadenaConexion = FuncGlobales.DesencriptarCadenaConexion(null, secret);
            token = FuncGlobales.DesencriptarToken(null, secret);

            // Each value must be non-empty and pass its FuncGlobales check; for example a valid
            // string with an expired token gives okCadena true and okToken false, logs "falta
            // token" and starts the warning loop.
            bool okCadena = !string.IsNullOrEmpty(cadenaConexion) && FuncGlobales.ValidarConexion(cadenaConexion);
            bool okToken = !string.IsNullOrEmpty(token) && FuncGlobales.EsTokenJwtValido(token);

            if (okCadena & okToken)
            {
                Helper.Elog("Configuración completa (token + cadena válidos). Iniciando envío.", false);
                DetenerAdvertenciaConfig();
                IniciarEnvio();
            }
            else
            {
                Helper.Wlog("Configuración incompleta (" + DescribirFalta(okCadena, okToken) + "). No se enviará al SII.");
                IniciarAdvertenciaConfig();
            }
        }

        /// <summary>
        /// The flag is raised before any work so a second caller from the UI or warning thread
        /// returns early; it is lowered again on failure so a later start can retry.
        /// </summary>
        private void IniciarEnvio()
        {
            if (_envioIniciado)
                return;

            _envioIniciado = true;

            try
            {
                // The mode is read through the connection string every time sending starts, so a
                // changed setting takes effect on the next start.
                envioJson = FuncGlobales.ObtenerEnvioJson(cadenaConexion);

                NotifyByPushMessage("ElraRa. Servicio iniciado.");

                if (envioJson)
                {
                    Helper.Elog("envioJson habilitado. Iniciando lógica de envío JSON/API.", false);

                    // Both monitors run inside FuncGlobales with the folders and token given here
                    // and are stopped by FuncGlobales.DetenerMonitores in
                    // StopServiceUpdateGlobalBd.
                    FuncGlobales.MonitorAndProcessJsonFiles(_pathJson, _pathAlmacen, _pathJsonAlmacenErrores, apiUrl, token, intervalInSeconds);
                    FuncGlobales.MonitorAndProcessJsonCajasOrdenado(_pathJsonCajasPendientes, _pathJsonCajasOk, _pathJsonCajasAlmacenErrores, apiBaseCajas, token, 10, 1);
                }
                else
                {
                    Helper.Elog("envioJson deshabilitado. Iniciando lógica de envío a BD global.", false);

                    // Loading the saved connections first lets UpdateVenDte refresh statuses for
                    // known keys before any new file is processed.
                    _dictMastersConnections = MasterConnectionsHandler.GetAllLogConnections(_pathLogConnectionsMasterDb);

                    StartTask(ref _taskUpdateDteBdGlobal, UpdateDteGlobal);
                    StartTask(ref _taskUpdateVenDte, UpdateVenDte);
                }
            }
            catch (Exception ex)
            {
                _envioIniciado = false;
                Helper.Errlog("Error al iniciar el envío: " + ex.Message);
            }
        }

        /// <summary>
        /// The flag keeps a second warning loop from starting while one is already running.
        /// </summary>
        private void IniciarAdvertenciaConfig()
        {
            if (_advertenciaActiva)
                return;

            _advertenciaActiva = true;
            StartTask(ref _taskAdvertenciaConfig, LoopAdvertenciaConfig);
        }

        /// <summary>
        /// Clearing the flag ends the warning loop within about a second, because its wait checks
        /// the flag between one-second sleeps.
        /// </summary>
        private void DetenerAdvertenciaConfig() => _advertenciaActiva = false;

        /// <summary>
        /// Rechecks stored configuration, then waits five minutes in one-second steps, until
        /// configuration is valid, the flag is cleared or Status is STOPPED. When both values pass
        /// it keeps them and starts sending; otherwise it logs the missing part and shows a modal
        /// warning. Invoke blocks this thread until the user closes that warning, so the
        /// five-minute wait starts only after the dialog is dismissed.
        /// </summary>
        private void LoopAdvertenciaConfig()
        {
            while (_advertenciaActiva && Status != enumStatus.STOPPED)
            {
                try
                {
                    string cadena = FuncGlobales.DesencriptarCadenaConexion(null, secret);
                    string tokenLeido = FuncGlobales.DesencriptarToken(null, secret);

                    bool okCadena = !string.IsNullOrEmpty(cadena) && FuncGlobales.ValidarConexion(cadena);
                    bool okToken = !string.IsNullOrEmpty(tokenLeido) && FuncGlobales.EsTokenJwtValido(tokenLeido);

                    if (okCadena & okToken)
                    {
                        cadenaConexion = cadena;
                        token = tokenLeido;
                        _advertenciaActiva = false;

                        Helper.Elog("Configuración completada por el usuario. Iniciando envío.", false);
                        IniciarEnvio();
                        return;
                    }

                    string mensaje = MensajeFalta(okCadena, okToken);
                    Helper.Wlog(mensaje);
                    MostrarAdvertenciaModal(mensaje);
                }
                catch (Exception ex)
                {
                    Helper.Errlog("Error en el loop de advertencia de configuración: " + ex.Message);
                }

                // Esperar 5 minutos antes de volver a revisar
                for (int i = 0; i < 300 && _advertenciaActiva && Status != enumStatus.STOPPED; i++)
                    Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// The message box runs on the UI thread through Invoke; nothing is shown before the window
        /// handle exists or after disposal, and failures are only logged.
        /// </summary>
        private void MostrarAdvertenciaModal(string msg)
        {
            try
            {
                if (this.IsHandleCreated && !this.IsDisposed)
                {
                    this.Invoke(new Action(() => MessageBox.Show(msg, "ElraRa - Configuración requerida", MessageBoxButtons.OK, MessageBoxIcon.Warning)));
                }
            }
            catch (Exception ex)
            {
                Helper.Errlog("No se pudo mostrar la advertencia modal: " + ex.Message);
            }
        }

        /// <summary>
        /// Callers pass it only when at least one check failed; with both true it would still
        /// return the token message.
        /// </summary>
        private string MensajeFalta(bool okCadena, bool okToken)
        {
            if (!okCadena && !okToken)
                return "No hay cadena de conexión ni token configurados. El sistema NO está enviando documentos al SII. Configure la cadena de conexión global y el token desde el menú, o contacte a su administrador o soporte.";
            else if (!okCadena)
                return "Falta la CADENA DE CONEXIÓN global (el token está correcto). El sistema NO está enviando al SII. Configure la cadena de conexión o contacte a su administrador o soporte.";
            else
                return "Falta el TOKEN (la cadena de conexión está correcta). El sistema NO está enviando al SII. Configure el token o contacte a su administrador o soporte.";
        }

        /// <summary>
        /// Short form of MensajeFalta used in the log line written by EvaluarYArrancar.
        /// </summary>
        private string DescribirFalta(bool okCadena, bool okToken)
        {
            if (!okCadena && !okToken)
                return "faltan cadena y token";
            else if (!okCadena)
                return "falta cadena";
            else
                return "falta token";
        }

        /// <summary>
        /// Starts a new task only when the field is empty or the previous task finished;
        /// IsCompleted is also true for faulted and canceled tasks, so a loop that died can be
        /// restarted. The ref parameter writes the new task back into the caller's field.
        /// </summary>
        private void StartTask(ref Task task, Action action)
        {
            if (task == null || task.IsCanceled || task.IsCompleted)
            {
                task?.Dispose();
                task = Task.Run(action);
            }
        }


        /// <summary>
        /// Status goes to STOPPED first so the loops and database retries end at their next check;
        /// both guard flags are cleared so a later start runs again in full. The connection
        /// dictionary is then saved, which in JSON mode rewrites the file with an empty dictionary.
        /// The closing message box blocks the calling thread, including the pipe thread, until
        /// dismissed.
        /// </summary>
        public void StopServiceUpdateGlobalBd()
        {
            Status = enumStatus.STOPPED;

            DetenerAdvertenciaConfig();
            _envioIniciado = false;
            FuncGlobales.DetenerMonitores();

            MasterConnectionsHandler.SaveAllLogConnections(_pathLogConnectionsMasterDb, _dictMastersConnections ?? new Dictionary<string, string>());

            MessageBox.Show("ElraRa. Servicio detenido.", "ElraRa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Items are matched by Name, and each check is independent; Token and Conexion are handled
        /// by their own Click handlers instead. Start or stop is chosen from the current caption
        /// text.
        /// </summary>
        private void MenuStrip1_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            if (e.ClickedItem.Name == btnEstado.Name)
            {
                ShowReport();
            }

            if (e.ClickedItem.Name == btnIniciarDetener.Name)
            {
                if (btnIniciarDetener.Text == _iniciar)
                {
                    // Iniciar
                    StartServiceUpdateGlobalBd();
                }
                else if (btnIniciarDetener.Text == _detener)
                {
                    // Detener
                    StopServiceUpdateGlobalBd();
                }
            }

            // Close raises FrmMenuPrincipal_FormClosing, so the confirmation question still
            // applies.
            if (e.ClickedItem.Name == btnCerrar.Name)
            {
               // Cerrar la aplicacion
               Close();
                
            }

            if(e.ClickedItem.Name == btnVersion.Name)
            {
                // ProductVersion comes from the assembly's version attributes.
                MessageBox.Show(GetAppVersion());
            }
        }

        private string GetAppVersion()
        {
            return this.ProductVersion;
        }

        /// <summary>
        /// Each pass does one step: if the in-process folder has a file it handles the first one,
        /// otherwise it moves the first pending file into that folder. One document is handled at a
        /// time, and after a restart the file left in process is picked up first. Every failure
        /// renames the file into the archive with an ErrorN prefix and throws, so the catch logs
        /// it; each pass ends with a half-second pause.
        /// </summary>
        private void UpdateDteGlobal()
        {
            while (Status != enumStatus.STOPPED)
            {
                // Re-hides the form on the UI thread on every pass, about twice a second.
                this.Invoke(_actionHideForm); // Cerrar el formulario menu principal

                // Returns, which ends this loop's task rather than skipping the pass.
                if (_procesandoDteGlobal || Status == enumStatus.STOPPED)
                    return;

                _procesandoDteGlobal = true;

                try
                {
                    OfflineDataDto offlineDataDto = null;

                    DirectoryInfo dirEnProceso = new DirectoryInfo(_pathEnProcesoEnvio);
                    DirectoryInfo dirPendiente = new DirectoryInfo(_pathPendiente);

                    // Works on the first entry GetFiles returns; the folder is listed again for
                    // each later access.
                    if (dirEnProceso.GetFiles().Length != 0)
                    {
                        Helper.Elog("En ejecución.", false);

                        Uri uri = new Uri(dirEnProceso.GetFiles()[0].FullName);

                        int iTipoDte;
                        long iFolio;

                        // The name must split on ';' into at least four fields, with the type at
                        // index 2 and the folio at index 3; for example a name "x;y;33;1500" gives
                        // type 33 and folio 1500.
                        if (dirEnProceso.GetFiles()[0].Name.Split(';').Length < 4)
                        {
                            // Archive names are prefix;dd;MM;yy;HH;mm;original, which shifts the
                            // original's type and folio from indexes 2 and 3 to 8 and 9, where
                            // ObtenerUltimosEnvios reads them back.
                            string pathDestino = Path.Combine(_pathAlmacen, "Error1;" + DateTime.Now.ToString("dd") + ";" + DateTime.Now.ToString("MM") + ";"
                                    + DateTime.Now.ToString("yy") + ";" + DateTime.Now.ToString("HH") + ";" + DateTime.Now.ToString("mm") + ";" + Path.GetFileName(uri.LocalPath));

                            File.Move(uri.LocalPath, pathDestino);

                            throw new Exception("El archivo " + Path.GetFileName(uri.LocalPath) + " no pudo ser leido. Se ha movido al almacen.");
                        }
                        else if (Status == enumStatus.STOPPED)
                            throw new Exception("Detenido por el usuario.");
                        else if (!int.TryParse(dirEnProceso.GetFiles()[0].Name.Split(';')[2], out iTipoDte) || !long.TryParse(dirEnProceso.GetFiles()[0].Name.Split(';')[3], out iFolio))
                        {
                            string pathDestino = Path.Combine(_pathAlmacen, "Error2;" + DateTime.Now.ToString("dd") + ";" + DateTime.Now.ToString("MM") + ";"
                                + DateTime.Now.ToString("yy") + ";" + DateTime.Now.ToString("HH") + ";" + DateTime.Now.ToString("mm") + ";" + Path.GetFileName(uri.LocalPath));

                            File.Move(uri.LocalPath, pathDestino);

                            throw new Exception("El archivo " + Path.GetFileName(uri.LocalPath) + " no pudo ser leido. Se ha movido al almacen.");
                        }
                        else if (Status == enumStatus.STOPPED)
                            throw new Exception("Detenido por el usuario.");
                        else
                        {
                            // Util si no se ha tenido acceso a la MasterDB
                            string errorMessage = "";
                            // On success the dto's A and B values are registered as a key and
                            // connection for the status refresh loop.
                            if (CargarDto(uri, out offlineDataDto, out errorMessage))
                            {
                                UpdateDictionaryConnectionsMasterDb(ref this._dictMastersConnections, offlineDataDto.A, offlineDataDto.B);
                            }
                            else
                            {
                                string pathDestino = Path.Combine(_pathAlmacen, "Error3;" + DateTime.Now.ToString("dd") + ";" + DateTime.Now.ToString("MM") + ";"
                                + DateTime.Now.ToString("yy") + ";" + DateTime.Now.ToString("HH") + ";" + DateTime.Now.ToString("mm") + ";" + Path.GetFileName(uri.LocalPath));

                                File.Move(uri.LocalPath, pathDestino);

                                throw new Exception("El archivo " + Path.GetFileName(uri.LocalPath) + " no pudo ser leido. Se ha movido al almacen. Error:" + errorMessage);
                            }
                        }

                        if (Status == enumStatus.STOPPED)
                            throw new Exception("Detenido por el usuario.");

                        // The dto names the XML file to upload; when it is missing the file is
                        // archived as Error4 and the rejection is recorded in the master database
                        // first.
                        if (!File.Exists(offlineDataDto.PathDte))
                        {
                            string pathDestino = Path.Combine(_pathAlmacen, "Error4;" + DateTime.Now.ToString("dd") + ";" + DateTime.Now.ToString("MM") + ";"
                                + DateTime.Now.ToString("yy") + ";" + DateTime.Now.ToString("HH") + ";" + DateTime.Now.ToString("mm") + ";" + Path.GetFileName(uri.LocalPath));

                            File.Move(uri.LocalPath, pathDestino);

                            // This call retries SQL errors every 10 seconds until it finishes or
                            // Status is STOPPED, so the current pass can wait here a long time.
                            NotificarRechazoVenDte(offlineDataDto);

                            throw new Exception("El xml dte no pudo ser encontrado. El archivo " + (uri.LocalPath) + " se ha móvido al almacen.");
                        }

                        if (Status == enumStatus.STOPPED)
                            throw new Exception("Detenido por el usuario.");

                        // En este momento en que ya se puede generar un registro en la bd global de contribbydte.

                        var dteEnviado = GuardarDteHaciaGlobal(offlineDataDto, _globalConnection);
                        // The result holds the success flag, the code from the returned row or -1,
                        // and an optional message.
                        var dteGuardado = dteEnviado.Item1;
                        var codigo = dteEnviado.Item2;
                        var mensaje = dteEnviado.Item3;

                        var fileName = DateTime.Now.ToString("dd;MM;yy;HH;mm") + ";" + Path.GetFileName(uri.LocalPath);

                        if (dteGuardado)
                        {
                            string pathDestino = Path.Combine(_pathAlmacen, "Ok;" + fileName);

                            File.Move(uri.LocalPath, pathDestino);

                            Helper.Elog($"OK ({codigo}). DTE {offlineDataDto.TipoDte}-{offlineDataDto.Folio} " +
                                    $"movido a {pathDestino}.", false);
                        }
                        else
                        {
                            // Code 0 is labelled YA_EXISTE, matching the log text about an
                            // existing document in another state; every other failure code is
                            // labelled SQL.
                            var etiqueta = (codigo == 0) ? "YA_EXISTE" : "SQL";
                            string pathDestino = Path.Combine(_pathAlmacen, "Error5_" + etiqueta + ";" + fileName);

                            File.Move(uri.LocalPath, pathDestino);

                            var razon = (codigo == 0) ? "Fallo (0). El DTE ya existía con un estado distinto de 5." : $"Fallo (-1). Error SQL: {mensaje}";

                            Helper.Elog($"{razon} DTE {offlineDataDto.TipoDte}-{offlineDataDto.Folio} " +
                                        $"movido a {pathDestino}.", false);

                            // Thrown after the move so the catch below logs the reason and the
                            // next pass moves on.
                            throw new Exception(razon + "  El archivo fue reubicado.");
                        }

                        if (Status == enumStatus.STOPPED)
                            throw new Exception("Detenido por el usuario.");
                    }
                    else if (dirPendiente.GetFiles().Length != 0)
                    {

                        if (Status == enumStatus.STOPPED)
                            throw new Exception("Detenido por el usuario.");

                        // Only moves the file; the next pass sends it from the in-process folder.
                        Uri uri = new Uri(dirPendiente.GetFiles()[0].FullName);


                        string pathInProcess = Path.Combine(_pathEnProcesoEnvio, Path.GetFileName(uri.LocalPath));

                        File.Move(uri.LocalPath, pathInProcess);

                        Helper.Elog("Se envió archivo " + Path.GetFileName(uri.LocalPath) + " a la carpeta EnProcesoEnvio.", false);
                    }

                }
                catch (Exception ex)
                {
                    Helper.Elog("Error. " + ex.Message, false);
                }
                finally
                {
                    // Always clears the re-entry flag and pauses before the next pass, whether the
                    // pass succeeded or threw.
                    _procesandoDteGlobal = false;
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Serves one client at a time on the pipe "ElraRaServer": reads a single line, acts on the
        /// known command and replies only to the query commands. It loops forever regardless of
        /// Status, and any error is logged before a new server instance is created.
        /// </summary>
        private void PipeServerJson()
        {
            while (true)
            {
                try
                {
                    using (NamedPipeServerStream server = new NamedPipeServerStream("ElraRaServer", PipeDirection.InOut))
                    {
                        server.WaitForConnection();
                        StreamReader sr = new StreamReader(server);
                        StreamWriter sw = new StreamWriter(server);
                        sw.AutoFlush = true;
                        // A client that disconnects without sending makes ReadLine return null,
                        // turned into "" so the Equals checks cannot fail and the timeout reply
                        // below is sent.
                        string request = sr.ReadLine() ?? "";
                        bool hayPeticion = false;

                        if (request != null && request.Length > 0)
                            hayPeticion = true;

                        if (request.Equals("ESTADO"))
                        {
                            sw.WriteLine(ObtenerEstado());
                        }
                        else if (request.Equals("REPORTE"))
                        {
                            // Shown on the UI thread because the pipe thread cannot create windows
                            // that belong to the form.
                            Invoke(_actionShowReport);
                        }
                        else if (request.Equals("INICIAR"))
                        {
                            // Start and stop run directly on the pipe thread, so their message
                            // boxes block the pipe until dismissed.
                            this.StartServiceUpdateGlobalBd();
                        }
                        else if (request.Equals("DETENER"))
                        {
                            this.StopServiceUpdateGlobalBd();
                        }
                        else if (request.Equals("REINICIAR_LOG_CONEXIONES_MAESTRAS"))
                        {
                            RestoreLogConnectionsMasterDb();
                        }
                        else if (request.Equals("ESTADO_DTE_EN_PROCESO"))
                        {
                            // Replies true while CensusDteInProccess is tracking a document stuck
                            // for more than a day.
                            if (this.documentInProccess.Equals(0))
                                sw.WriteLine("false");
                            else
                                sw.WriteLine("true");
                        }
                        else if (request.Equals("ESTADO_DTE_ENCOLADO_24H"))
                        {
                            sw.WriteLine(HayDteEncolado24h() ? "true" : "false");
                        }
                        else if (request.Equals("ESTADO_DTE_ENCOLADO_48H"))
                        {
                            sw.WriteLine(HayDteEncoladoMasDe48h() ? "true" : "false");
                        }

                        // Any non-empty unknown command gets no reply; only an empty request gets
                        // this message.
                        if (hayPeticion == false)
                            sw.WriteLine("Error tiempo de espera superado.");

                        // Disconnect ends the session with the client before the using block
                        // disposes the server for the next loop.
                        server.Disconnect();
                        server.Close();
                    }
                }
                catch (Exception ex)
                {
                    Helper.Elog("Error. " + ex.Message, false);
                }
            }
        }

        /// <summary>
        /// Writes an RTF table of up to 20 DTE_*.json files from today's success subfolder, ordered
        /// by last access time; the name splits on '_' into type and folio, so "DTE_33_1500.json"
        /// gives type 33 and folio 1500, and the date comes from the write time.
        /// </summary>
        public void ObtenerUltimosEnviosJson(string successDirectory, RichTextBox richTextBox1)
        {
            string dailyFolder = Path.Combine(successDirectory, DateTime.Now.ToString("yyyy-MM-dd"));
            if (!Directory.Exists(dailyFolder))
            {
                richTextBox1.Text = "No se encontraron archivos procesados para el día actual.";
                return;
            }

            // Crear el contenido RTF para la tabla
            StringBuilder rtfContent = new StringBuilder();
            // Opens the RTF document with a font table entry for Courier New as font 0.
            rtfContent.Append(@"{\rtf1\ansi{\fonttbl\f0\fswiss Courier New;}");
            rtfContent.Append(@"\f0\fs20"); // Configurar la fuente predeterminada
            // Header row whose cells end at 2000, 4000, 6000 and 8000 twips.
            rtfContent.Append(@"\trowd\cellx2000 FECHA\cellx4000 ESTADO\cellx6000 TIPO\cellx8000 FOLIO\row");

            var files = new DirectoryInfo(dailyFolder)
                .GetFiles("DTE_*.json")
                .OrderByDescending(p => p.LastAccessTime)
                .Take(20)
                .ToArray();

            foreach (var file in files)
            {
                try
                {
                    var fileName = Path.GetFileNameWithoutExtension(file.Name);
                    var parts = fileName.Split('_');
                    // Names with fewer than three '_' parts are skipped without a row.
                    if (parts.Length < 3)
                    {
                        continue;
                    }

                    var fecha = file.LastWriteTime.ToString("dd-MM-yy HH:mm");
                    var estado = "Procesado";
                    var folio = parts[2];
                    var tipo = parts[1];

                    // Agregar filas a la tabla RTF
                    rtfContent.Append(@"\trowd");
                    rtfContent.Append(@"\cell " + fecha);
                    rtfContent.Append(@"\cell " + estado);
                    rtfContent.Append(@"\cell " + tipo);
                    rtfContent.Append(@"\cell " + folio + @"\row");
                }
                catch
                {
                    // Omitir archivos con errores
                }
            }

            // Closes the RTF group opened by the header before the text is handed to the control.
            rtfContent.Append("}");

            // Mostrar la tabla en el richTextBox
            richTextBox1.Rtf = rtfContent.ToString();
        }
        /// <summary>
        /// Every 10 seconds compares the first document in the in-process folder with the record in
        /// InProccessFile to measure how long one document stays there. A new document gets a fresh
        /// record, an empty folder clears the record, and the same document kept for over a day
        /// triggers a daily tray notice through documentInProccess. It runs forever, independent of
        /// Status.
        /// </summary>
        private void CensusDteInProccess()
        {
            string resultadoAnterior = "";
            string[] splitResultadoAnterior = new string[0];
            int tipoAnterior = 0;
            long folioAnterior = 0;
            DateTime fechaAnterior = DateTime.MinValue;

            int tipoActual = 0;
            long folioActual = 0;

            while (true)
            {
                try
                {
                    // Reset at the top of every pass so values from the previous pass cannot leak
                    // into this comparison.
                    resultadoAnterior = "";
                    splitResultadoAnterior = new string[0];
                    tipoAnterior = 0;
                    folioAnterior = 0;
                    fechaAnterior = DateTime.MinValue;

                    tipoActual = 0;
                    folioActual = 0;

                    if (File.Exists(this._pathLogCurrentProccessFile))
                        resultadoAnterior = File.ReadAllText(this._pathLogCurrentProccessFile);

                    splitResultadoAnterior = resultadoAnterior.Split(';');
                    // Only a record with exactly three fields is read; its timestamp was written
                    // with DateTime.Now's default text form, which DateTime.TryParse reads back
                    // under the same culture.
                    if (splitResultadoAnterior.Length == 3)
                    {
                        int.TryParse(splitResultadoAnterior[0], out tipoAnterior);
                        long.TryParse(splitResultadoAnterior[1], out folioAnterior);
                        DateTime.TryParse(splitResultadoAnterior[2], out fechaAnterior);
                    }

                    DirectoryInfo dir = new DirectoryInfo(this._pathEnProcesoEnvio);
                    // An in-process name with too few fields or a non-numeric type or folio skips
                    // the rest of the pass, leaving the record unchanged.
                    if (dir.GetFiles().Length != 0)
                    {
                        if (dir.GetFiles()[0].Name.Split(';').Length < 4)
                        {
                            continue;
                        }
                        else if (!(int.TryParse(dir.GetFiles()[0].Name.Split(';')[2], out tipoActual) &&
                                    long.TryParse(dir.GetFiles()[0].Name.Split(';')[3], out folioActual)))
                        {
                            continue;
                        }
                    }

                    // No record and no document: nothing is being tracked.
                    if (fechaAnterior.Equals(DateTime.MinValue) && tipoActual.Equals(0))
                    {
                        this.documentInProccess = 0;
                    }
                    else if (fechaAnterior.Equals(DateTime.MinValue) && tipoActual > 0)
                    {
                        this.documentInProccess = 0;
                        File.WriteAllText(this._pathLogCurrentProccessFile, string.Format("{0};{1};{2}", tipoActual, folioActual, DateTime.Now));
                    }
                    else if (!fechaAnterior.Equals(DateTime.MinValue) && tipoActual.Equals(0))
                    {
                        this.documentInProccess = 0;
                        File.WriteAllText(this._pathLogCurrentProccessFile, "");
                    }
                    else if (!fechaAnterior.Equals(DateTime.MinValue) && tipoActual > 0)
                    {
                        if (tipoActual.Equals(tipoAnterior) && folioActual.Equals(folioAnterior))
                        {
                            // documentInProccess starts as today's day of the month once the same
                            // document has been stuck for more than a day. Because it is then set
                            // to tomorrow's day after each notice, the notice repeats about once a
                            // day. For example, a value set on day 5 becomes 6 and matches again
                            // on day 6, and one set on the 31st becomes 1.
                            if (fechaAnterior.AddDays(1) < DateTime.Now && this.documentInProccess == 0)
                            {
                                this.documentInProccess = DateTime.Now.Day;
                            }

                            if (this.documentInProccess == DateTime.Now.Day)
                            {
                                this.documentInProccess = DateTime.Now.AddDays(1).Day;
                                NotifyByPushMessage("Han pasado 24 horas sin poder realizar envio(s) de DTE al SII.");
                            }
                        }
                        else
                        {
                            // A different document replaced the tracked one, so tracking restarts
                            // from now and any pending notice is cancelled.
                            File.WriteAllText(this._pathLogCurrentProccessFile, string.Format("{0};{1};{2}", tipoActual, folioActual, DateTime.Now));
                            this.documentInProccess = 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors go only to debug output and the loop continues after its pause.
                    Debug.WriteLine(ex.Message);
                }

                Thread.Sleep(10000);
            }
        }
        /// <summary>
        /// True as soon as any file in the JSON queue was last written more than 24 hours ago; for
        /// example a file written 30 hours ago returns true, and a missing folder returns false.
        /// </summary>
        private bool HayDteEncolado24h()
        {
            DateTime limite = DateTime.Now.AddHours(-24);

            string[] dirs = new string[]
            {
                this._pathJson
            };

            foreach (string dirPath in dirs)
            {
                if (!Directory.Exists(dirPath))
                    continue;

                DirectoryInfo di = new DirectoryInfo(dirPath);
                foreach (FileInfo f in di.GetFiles())
                {
                    if (f.LastWriteTime < limite)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same scan with a 48-hour limit, so whenever this returns true HayDteEncolado24h is also
        /// true.
        /// </summary>
        private bool HayDteEncoladoMasDe48h()
        {
            DateTime limite = DateTime.Now.AddHours(-48);

            string[] dirs = new string[]
            {
                this._pathJson
            };

            foreach (string dirPath in dirs)
            {
                if (!Directory.Exists(dirPath))
                    continue;

                DirectoryInfo di = new DirectoryInfo(dirPath);
                foreach (FileInfo f in di.GetFiles())
                {
                    if (f.LastWriteTime < limite)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks every saved key round after round while Status is not STOPPED, refreshing each at
        /// most once per 10 minutes. The count is taken at the start of a round, so keys added
        /// mid-round wait for the next one.
        /// </summary>
        private void UpdateVenDte()
        {
            while (Status != enumStatus.STOPPED)
            {
                int count = _dictMastersConnections.Count();

                for (int i = 0; i <= count - 1; i++)
                {
                    try
                    {
                        // UpdateDteGlobal agrega claves desde otro hilo; se lee bajo el mismo bloqueo.
                        KeyValuePair<string, string> element;
                        lock (_dictMastersConnections) element = _dictMastersConnections.ElementAt(i);

                        // Saltar este cliente si fue actualizado hace menos de 10 minutos
                        if (_dictLastUpdateVenDte.ContainsKey(element.Key) && _dictLastUpdateVenDte[element.Key].AddMinutes(10) >= DateTime.Now)
                        {
                            continue;
                        }

                        // Actualizar los estados y registrar la hora de la última actualización
                        if (ActualizarEstadosVenDte(element.Key, element.Value))
                        {
                            if (_dictLastUpdateVenDte.ContainsKey(element.Key))
                            {
                                _dictLastUpdateVenDte[element.Key] = DateTime.Now;
                            }
                            else
                            {
                                _dictLastUpdateVenDte.Add(element.Key, DateTime.Now);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        Helper.Elog("Error. " + ex.Message, false);
                    }
                }
            }
        }

        private bool ActualizarEstadosVenDte(string cypherRut, string cypherMasterDbConnection)
        {
            bool cambiado = false;
            // The decrypted key both builds the query through Queries and is passed as @rut.
            string query = Queries.ActualizarEstadoVenDte(Encrypter.Descifrar(cypherRut));

            bool reintentar;
            // Retries every 10 seconds after a SqlException until the query completes or Status is
            // STOPPED; any other exception ends the attempt with false.
            do
            {
                bool finalizado = false;

                using (SqlConnection connection = new SqlConnection(Encrypter.Descifrar(cypherMasterDbConnection)))
                {
                    try
                    {
                        connection.Open();

                        SqlCommand command = new SqlCommand(query, connection);
                        command.CommandType = CommandType.Text;
                        command.Parameters.AddWithValue("@rut", Encrypter.Descifrar(cypherRut));

                        object n = command.ExecuteScalar();
                        // The result is true only when the scalar is an int equal to 1; a null
                        // scalar throws on ToString and ends the attempt with false.
                        if (int.TryParse(n.ToString(), out int results))
                        {
                            cambiado = n.Equals(1);
                            finalizado = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ex is SqlException)
                        {
                            Thread.Sleep(SLEEP_TIME);
                        }
                        else
                        {
                            finalizado = true;
                        }
                    }
                }
                // continuar con este proceso solo si no se ha culminado y el usuario no lo ha detenido externamente
                reintentar = (!finalizado && Status != enumStatus.STOPPED);
            }
            while (reintentar);

            return cambiado;
        }

        /// <summary>
        /// Records the rejection of one document (type and folio) in the master database named by
        /// the dto's B value; returns true only when exactly one row was affected.
        /// </summary>
        private bool NotificarRechazoVenDte(OfflineDataDto offlineDataDto)
        {
            bool notificado = false;
            string query;

            int tipoDte = offlineDataDto.TipoDte;

            query = Queries.NotificarRechazoVenDte(tipoDte.ToString(), offlineDataDto.Folio);

            bool reintentar;
            do
            {
                bool finalizado = false;

                using (SqlConnection connection = new SqlConnection(Encrypter.Descifrar(offlineDataDto.B)))
                {
                    try
                    {
                        connection.Open();

                        SqlCommand command = new SqlCommand(query, connection);
                        command.CommandType = CommandType.Text;
                        command.Parameters.AddWithValue("@tipo", offlineDataDto.TipoDte);
                        command.Parameters.AddWithValue("@folio", offlineDataDto.Folio);

                        int n = command.ExecuteNonQuery();

                        // Parsing an int's own text always succeeds, so any completed
                        // ExecuteNonQuery ends the retry loop; tipoDte is reused only as the
                        // output slot.
                        if (int.TryParse(n.ToString(), out tipoDte))
                        {
                            notificado = n.Equals(1);
                            finalizado = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ex is SqlException)
                        {
                            Thread.Sleep(SLEEP_TIME);
                        }
                        else
                        {
                            finalizado = true;
                        }
                    }
                }
                // continuar con este proceso solo si no se ha culminado y el usuario no lo ha detenido externamente
                reintentar = (!finalizado && Status != enumStatus.STOPPED);
            }
            while (reintentar);

            return notificado;
        }
        /// <summary>
        /// Inserts one document into the global database, retrying up to MAXIMUM_TRY times with a
        /// 10-second pause after each SqlException. The first returned row decides: column 0 is the
        /// code, column 2 an optional message, and codes 1 or 2 count as success. Any other
        /// exception, a missing row, exhausted retries or a stop return false with code -1 and a
        /// reason.
        /// </summary>
        private Tuple<bool, sbyte, string> GuardarDteHaciaGlobal(OfflineDataDto dto, string cadenaConexionGlobal)
        {

            int intentos = 0;

            string query = Queries.GuardarDteHaciaGlobal(Encrypter.Descifrar(dto.A));

            while (Status != enumStatus.STOPPED && intentos < MAXIMUM_TRY)
            {
                using (SqlConnection connection = new SqlConnection(cadenaConexionGlobal))
                {
                    try
                    {
                        connection.Open();

                        using (SqlCommand command = new SqlCommand(query, connection))
                        {
                            command.Parameters.AddWithValue("@rut", Encrypter.Descifrar(dto.A));
                            command.Parameters.AddWithValue("@tipo_sii", dto.TipoDte);
                            command.Parameters.AddWithValue("@numdoc", dto.Folio);
                            command.Parameters.AddWithValue("@estado_sii", 1);
                            // The XML file is read again on every attempt, so a file removed
                            // between attempts surfaces as a non-SQL exception.
                            command.Parameters.AddWithValue("@dte_xml", File.ReadAllBytes(dto.PathDte));
                            command.Parameters.AddWithValue("@trackid", "-1");
                            command.Parameters.AddWithValue("@dte_hash", dto.Hash);
                            command.Parameters.AddWithValue("@correo_com", dto.CorreoComercial);
                            command.Parameters.AddWithValue("@fecha_emision", dto.FechaEmision);
                            command.Parameters.AddWithValue("@nombre_formato_impresion", dto.NombreFormato);
                            // Leer la fila de retorno
                            using (SqlDataReader r = command.ExecuteReader())
                            {
                                if (!r.Read())
                                    return Tuple.Create(false, (sbyte)-1, "Sin fila de retorno");

                                int code = r.GetInt32(0);
                                // The unchecked cast keeps values from -128 to 127 unchanged and
                                // wraps larger ones, for example 300 becomes 44.
                                sbyte codeByte = (sbyte)code;

                                string mensaje = (r.FieldCount > 2 && !r.IsDBNull(2))
                                                ? r.GetString(2)
                                                : null;

                                // For example a returned code 2 gives success true, while 0 gives
                                // false and is archived as YA_EXISTE by UpdateDteGlobal.
                                bool isSuccess = (code == 1 || code == 2);

                                return Tuple.Create(isSuccess, codeByte, mensaje);
                            }
                        }
                    }
                    catch (SqlException rx)
                    {
                        intentos++;

                        if (intentos >= MAXIMUM_TRY)
                            return Tuple.Create(false, (sbyte)-1, "Se agotaron los reintentos SQL: " + rx.Message);

                        Thread.Sleep(SLEEP_TIME);
                    }
                    catch (Exception ex)
                    {
                        return Tuple.Create(false, (sbyte)-1, ex.Message);
                    }
                }
            }

            var razon = (Status == enumStatus.STOPPED) ? "Proceso detenido externamente." : "Se agotaron los reintentos sin conexión.";
            return Tuple.Create(false, (sbyte)-1, razon);
        }

        /// <summary>
        /// Wraps OfflineDataHandler so any exception becomes a false result with its message in
        /// error; true only when a dto was returned.
        /// </summary>
        private bool CargarDto(Uri uri, out OfflineDataDto offlineDataDto, out string error)
        {
            bool cargado = false;

            try
            {
                offlineDataDto = OfflineDataHandler.GetOfflineDataDto(uri, out error);

                if (offlineDataDto != null)
                    cargado = true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                offlineDataDto = null;
            }

            return cargado;
        }

        private void NotifyByPushMessage(string msg)
        {
            // The balloon tip requests a 4000 ms display time, and its title is always "ElraRa".
            notifyIcon1.ShowBalloonTip(4000, "ElraRa", msg, ToolTipIcon.Info);
        }


        /// <summary>
        /// Lists up to 20 archive files by last access time, reading archive names as state at
        /// index 0, dd, MM, yy, HH, mm at indexes 1 to 5, and type and folio at 8 and 9. The
        /// two-digit year is used as the year itself, which the yy format prints back unchanged.
        /// Names with too few fields throw and are skipped.
        /// </summary>
        private object ObtenerUltimosEnvios()
        {
            string lastSends = $"ESTADO      TIPO      FOLIO      FECHA\r\n";

            DirectoryInfo dirAlmacen = new DirectoryInfo(_pathAlmacen);

            var files = dirAlmacen
                .GetFiles()
                .OrderByDescending(p => p.LastAccessTime)
                .Take(20)
                .ToArray();

            foreach (var file in files)
            {
                try
                {
                    string estado = file.Name.Split(';')[0];
                    int.TryParse(file.Name.Split(';')[8], out int tipoDte);
                    long.TryParse(file.Name.Split(';')[9], out long folio);

                    DateTime lastWriteTime = new DateTime(int.Parse(file.Name.Split(';')[3]),
                                    int.Parse(file.Name.Split(';')[2]),
                                    int.Parse(file.Name.Split(';')[1]),
                                    int.Parse(file.Name.Split(';')[4]),
                                    int.Parse(file.Name.Split(';')[5]),
                                    0);

                    lastSends += $"   {estado.PadRight(12)}{tipoDte.ToString().PadRight(10)}{folio.ToString().PadRight(11,' ')}" +
                        lastWriteTime.ToString("dd-MM-yy HH:mm") + "\r\n";
                }
                catch { }
            }

            return lastSends;
        }

        /// <summary>
        /// Returns "0" when the folder is empty or the first name lacks numeric type and folio
        /// fields at indexes 2 and 3.
        /// </summary>
        private string ObtenerDteEnProceso()
        {
            string pathEnProceso = "0";

            DirectoryInfo dir = new DirectoryInfo(_pathEnProcesoEnvio);
            if (dir.GetFiles().Length != 0)
            {
                try
                {
                    int tipo = 0;
                    long folio = 0;
                    if (int.TryParse(dir.GetFiles()[0].Name.Split(';')[2], out tipo) &&
                        long.TryParse(dir.GetFiles()[0].Name.Split(';')[3], out folio))
                    {
                        pathEnProceso = $"Tipo: {tipo} Folio: {folio}";
                    }
                }
                catch { }
            }

            return pathEnProceso;
        }
        /// <summary>
        /// Static count of *.json files; a missing folder is logged and counts as 0, and so does
        /// any error.
        /// </summary>
        public static int ContarPendientesPorEnviarJson(string rutaPendientes)
        {
            try
            {
                if (!Directory.Exists(rutaPendientes))
                {
                    Helper.Elog($"El directorio de pendientes '{rutaPendientes}' no existe.", false);
                    return 0;
                }

                var archivos = Directory.GetFiles(rutaPendientes, "*.json"); // Filtra solo archivos JSON
                return archivos.Length;
            }
            catch (Exception ex)
            {
                Helper.Elog($"Error al contar los archivos pendientes en '{rutaPendientes}': {ex.Message}", false);
                return 0;
            }
        }
        /// <summary>
        /// Counts every file in the pending folder, which InicializarDirectorios creates at load.
        /// </summary>
        private string ObtenerCantDtePorEnviar()
        {

            DirectoryInfo dir = new DirectoryInfo(_pathPendiente);
            return dir.GetFiles().Length.ToString();
        }

        /// <summary>
        /// Throws when the folder is missing, which is why FuncGetReportV2 creates today's errors
        /// folder before calling it.
        /// </summary>
        private string ObtenerCantDteError(String path)
        {
            DirectoryInfo dir = new DirectoryInfo(path);
            return dir.GetFiles().Length.ToString();
        }

        /// <summary>
        /// Counts every file in the JSON queue, whatever its extension.
        /// </summary>
        private string ObtenerCantDtePorEnviarv2()
        {
            DirectoryInfo dir = new DirectoryInfo(_pathJson);
            return dir.GetFiles().Length.ToString();
        }

        /// <summary>
        /// Returns "" only for a Status outside the two enum values.
        /// </summary>
        private string ObtenerEstado()
        {
            string status = "";

            if (Status == enumStatus.IN_EXECUTION)
            {
                status = "En ejecución";
            }
            else if (Status == enumStatus.STOPPED)
            {
                status = "Detenido";
            }

            return status;
        }

        /// <summary>
        /// Picks the report builder by mode, lets Reporte supply the window, refreshes it, shows it
        /// and brings it to the front.
        /// </summary>
        private void ShowReport()
        {
            if (envioJson)
            {
                FrmReporteVentana ventana = Reporte.ObtenerFrmReporteVentana(FuncGetReportV2);
                ventana.Actualizar();
                ventana.Show();


                // Traer al frente la ventana
                ShowWindowAsync(new HandleRef(null, ventana.Handle), 1);
            }
            else
            {
                FrmReporteVentana ventana = Reporte.ObtenerFrmReporteVentana(FuncGetReport);
                ventana.Actualizar();
                ventana.Show();

                // Traer al frente la ventana
                ShowWindowAsync(new HandleRef(null, ventana.Handle), 1);
            }
        }

        /// <summary>
        /// Same steps as the JSON branch of ShowReport, always using FuncGetReportV2.
        /// </summary>
        private void ShowReportJson()
        {
            FrmReporteVentana ventana = Reporte.ObtenerFrmReporteVentana(FuncGetReportV2);
            ventana.Actualizar();
            ventana.Show();
            // Traer al frente la ventana
            ShowWindowAsync(new HandleRef(null, ventana.Handle), 1);
        }

        /// <summary>
        /// Overwrites only the saved file with an empty dictionary; the in-memory dictionary is
        /// untouched, so the next new key rewrites the file with every entry again.
        /// </summary>
        private void RestoreLogConnectionsMasterDb()
        {
            MasterConnectionsHandler.SaveAllLogConnections(this._pathLogConnectionsMasterDb, new Dictionary<string, string>());
        }

        /// <summary>
        /// Adds a key only the first time it is seen, keeping its first connection, and then saves
        /// the whole dictionary; both happen under the same lock UpdateVenDte uses for reads.
        /// </summary>
        private void UpdateDictionaryConnectionsMasterDb(ref Dictionary<string, string> dictMastersConnections, string cypherRut, string cypherConnection)
        {
            lock (dictMastersConnections)
            if (!dictMastersConnections.ContainsKey(cypherRut))
            {
                dictMastersConnections.Add(cypherRut, cypherConnection);

                MasterConnectionsHandler.SaveAllLogConnections(this._pathLogConnectionsMasterDb, dictMastersConnections);
            }
        }
         /// <summary>
         /// Opens the global connection form without blocking; a value saved there is picked up by
         /// the warning loop at its next check or by the next start.
         /// </summary>
         private void BtnConexion_Click(object sender, EventArgs e)
        {
           
            FrmCadenaConexionGlobal frmCadenaConexionGlobal = new FrmCadenaConexionGlobal();
           
            frmCadenaConexionGlobal.Show();
        }

        /// <summary>
        /// Opens the token form without blocking, so the tray menu stays usable while it is open.
        /// </summary>
        private void btnToken_Click(object sender, EventArgs e)
        {
            FrmObtenerToken frmObtenerToken = new FrmObtenerToken();
            frmObtenerToken.Show();
        }
        /// <summary>
        /// Modal variant centred on screen; the caller waits until the token form closes.
        /// </summary>
        private void AbrirFormularioToken()
        {
            FrmObtenerToken formToken = new FrmObtenerToken
            {
                StartPosition = FormStartPosition.CenterScreen // opcional, centra el formulario
            };

            formToken.ShowDialog();
        }

        /// <summary>
        /// Hides the window and shows the tray icon, leaving the ShowInTaskbar setting as it is.
        /// </summary>
        public void OcultarMenu()
        {
            this.Hide();
            this.notifyIcon1.Visible = true;
        }

        /// <summary>
        /// Maps a cash-register endpoint key, trimmed and case-insensitive, to an HTTP method, a
        /// relative route and a numeric rank; several keys share a route. For example "
        /// Cajas.Cierre " becomes "cajas.cierre" and returns the cierre/v2 route with rank 130. A
        /// blank key throws ArgumentException and an unknown key throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static (string method, string route, int sortValue) ResolverCajaRoute(string endpointKey)
        {
            if (string.IsNullOrWhiteSpace(endpointKey))
                throw new ArgumentException("endpointKey vacío.");

            switch (endpointKey.Trim().ToLowerInvariant())
            {
                case "cajas.apertura":
                    return ("POST", "peldarex/autoservicio/cajas/apertura", 10);

                case "pvtmovcajaenc.movimiento.create":
                case "movimiento.create":
                    return ("POST", "peldarex/autoservicio/cajas/movimiento/create", 20);

                case "pvtmovcajaenc.update":
                    return ("POST", "peldarex/autoservicio/cajas/movimiento/update", 30);

                case "cajas.apertura.v2":
                    return ("POST", "peldarex/autoservicio/cajas/apertura/v2/apply", 110);

                case "pvtmovcajaenc.redondeo.apply":
                case "redondeo.apply":
                    return ("POST", "peldarex/autoservicio/cajas/redondeo", 120);

                case "cajas.cierre":
                    return ("POST", "peldarex/autoservicio/cajas/cierre/v2", 130);

                default:
                    throw new ArgumentOutOfRangeException(nameof(endpointKey), endpointKey, "endpointKey no reconocido.");
            }
        }
    }
}
