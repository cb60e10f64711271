using System;
using System.IO;

namespace ConteoExpress
{
    /// <summary>Bitácora del lanzador, en la carpeta de la app dentro de LocalApplicationData.</summary>
    internal static class Registro
    {
        /// <summary>Carpeta de datos del lanzador (bitácora, token y la carpeta de WebView2).</summary>
        public static readonly string Carpeta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ConteoExpress");
        public static readonly string Ruta = Path.Combine(Carpeta, "ConteoExpress.log");
        private static readonly object candado = new object();

        /// <summary>Agrega una línea fechada. Se llama desde varios hilos; si falla, no molesta a quien llama.</summary>
        public static void Escribir(string texto)
        {
            try
            {
                lock (candado)
                {
                    Directory.CreateDirectory(Carpeta);
                    File.AppendAllText(Ruta, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + texto + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }
    }
}
