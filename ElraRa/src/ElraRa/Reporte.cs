using System;

namespace ElraRa
{
    /// <summary>
    /// Mantiene una sola ventana de reporte abierta.
    /// </summary>
    public static class Reporte
    {
        private static FrmReporteVentana _ventana;
        private static Func<string> _funcion;

        /// <summary>
        /// La ventana abierta si reporta con la misma función; si no, una nueva.
        /// </summary>
        public static FrmReporteVentana ObtenerFrmReporteVentana(Func<string> funcion)
        {
            if (_ventana == null || _ventana.IsDisposed || _funcion != funcion)
            {
                _ventana?.Close();
                _ventana = new FrmReporteVentana(funcion);
                _funcion = funcion;
            }

            return _ventana;
        }
    }
}
