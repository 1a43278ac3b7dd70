using System;
using System.Windows.Forms;

namespace ElraRa
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Sin barra de tareas desde antes de crear la ventana: así, bajo Mono, ocultar el menú en
            // Load no recrea la ventana ni vuelve a lanzar Load mientras arrancan los envíos.
            Application.Run(new FrmMenuPrincipal { ShowInTaskbar = false });
        }
    }
}
