using System;
using System.IO;

namespace ConteoExpress
{
    /// <summary>Configuración de este equipo: ConteoExpress.ini junto al ejecutable, sección [Lanzador].</summary>
    internal static class Config
    {
        /// <summary>Dirección base del servidor, sin "/" al final; "" si no está configurada.</summary>
        public static string Servidor = Leer("Servidor").TrimEnd('/');
        /// <summary>Clave de instalación con la que el equipo se liga a su tienda; "" si no hay.</summary>
        public static string Clave = Leer("Clave");
        public static string Equipo = Environment.MachineName;

        private static string Leer(string clave)
        {
            string seccion = "";
            try
            {
                foreach (string l in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConteoExpress.ini")))
                {
                    string linea = l.Trim();
                    if (linea.StartsWith("[")) seccion = linea;
                    else if (seccion.Equals("[Lanzador]", StringComparison.OrdinalIgnoreCase)
                        && linea.StartsWith(clave + "=", StringComparison.OrdinalIgnoreCase))
                        return linea.Substring(clave.Length + 1).Trim();
                }
            }
            catch (Exception) { } // sin archivo: sin configurar
            return "";
        }
    }
}
