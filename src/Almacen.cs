using System;
using System.IO;

namespace ConteoExpress
{
    /// <summary>Guarda el token del equipo entre arranques, en un archivo junto a la bitácora.</summary>
    internal static class Almacen
    {
        /// <summary>Dónde se guarda el token.</summary>
        public static readonly string Origen = Path.Combine(Registro.Carpeta, "token.txt");

        /// <summary>El token guardado, o null si no hay.</summary>
        public static string LeerToken()
        {
            try
            {
                string t = File.ReadAllText(Origen).Trim();
                return t != "" ? t : null;
            }
            catch (Exception) { return null; }
        }

        public static void GuardarToken(string token)
        {
            Directory.CreateDirectory(Registro.Carpeta);
            File.WriteAllText(Origen, token);
        }

        public static void BorrarToken()
        {
            if (File.Exists(Origen)) File.Delete(Origen);
        }
    }
}
