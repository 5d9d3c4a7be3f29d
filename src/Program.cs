using System;
using System.Configuration;
using System.Windows.Forms;

namespace MelteRen
{
    static class Program
    {
        /// <summary>
        /// Punto de entrada de la aplicacion, abre la ventana principal con la configuracion del App.config
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain(ConfigurationManager.AppSettings));
        }
    }
}
