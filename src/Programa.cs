using System;
using System.Threading;
using System.Windows.Forms;

namespace ConteoExpress
{
    /// <summary>Arranque del lanzador: un solo agente residente por sesión de Windows.</summary>
    internal static class Programa
    {
        /// <summary>Archivo PNG donde la ventana guarda una captura del panel (/captura=archivo.png).</summary>
        public static string Captura;

        [STAThread]
        public static void Main(string[] args)
        {
            bool mostrar = false;
            EventWaitHandle ev;
            foreach (string a in args)
            {
                if (a.Equals("/mostrar", StringComparison.OrdinalIgnoreCase)) mostrar = true;
                else if (a.StartsWith("/captura=", StringComparison.OrdinalIgnoreCase)) Captura = a.Substring("/captura=".Length);
                else if (a.Equals("/salir", StringComparison.OrdinalIgnoreCase))
                {
                    // El agente que corre se cierra solo al recibir el evento.
                    if (EventWaitHandle.TryOpenExisting("Local\\ConteoExpress.Salir", out ev)) ev.Set();
                    return;
                }
            }
            // Si ya corre un agente en esta sesión no se abre otro; con /mostrar se le pide su ventana.
            if (EventWaitHandle.TryOpenExisting("Local\\ConteoExpress.Mostrar", out ev))
            {
                if (mostrar) ev.Set();
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Agente(mostrar));
        }
    }
}
