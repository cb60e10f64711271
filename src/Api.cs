using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace ConteoExpress
{
    /// <summary>Lo que contestó el servidor a <see cref="Api.Post"/>.</summary>
    internal class Respuesta
    {
        public int Status;                        // código HTTP; 0 si no hubo respuesta
        public bool Exito;                        // 2xx
        public string Mensaje = "";
        public Dictionary<string, object> Datos;  // el objeto JSON de la respuesta
    }

    /// <summary>Llamadas al servidor del conteo y lectura de sus respuestas JSON.</summary>
    internal static class Api
    {
        /// <summary>
        /// Envía datos como JSON a Config.Servidor + "/" + ruta. Es síncrona y nunca lanza: sin respuesta
        /// HTTP, Status es 0 y Mensaje trae el error.
        /// </summary>
        public static Respuesta Post(string ruta, Dictionary<string, object> datos, string token)
        {
            Respuesta r = new Respuesta();
            HttpWebResponse resp = null;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Config.Servidor + "/" + ruta);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Timeout = 20000;
                if (!String.IsNullOrEmpty(token)) req.Headers["Authorization"] = "Bearer " + token;
                byte[] cuerpo = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(datos));
                using (Stream s = req.GetRequestStream()) s.Write(cuerpo, 0, cuerpo.Length);
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException ex) when (ex.Response != null) { resp = (HttpWebResponse)ex.Response; } // 4xx y 5xx también traen cuerpo

                r.Status = (int)resp.StatusCode;
                r.Exito = r.Status >= 200 && r.Status < 300;
                using (StreamReader lector = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    try { r.Datos = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(lector.ReadToEnd()); }
                    catch (Exception) { } // el cuerpo no es un objeto JSON
                }
                r.Mensaje = Texto(r.Datos, "mensaje");
                if (r.Mensaje == "") r.Mensaje = "El servidor respondió HTTP " + r.Status;
            }
            catch (Exception ex)
            {
                r.Mensaje = ex.Message;
            }
            finally
            {
                if (resp != null) resp.Close();
            }
            return r;
        }

        /// <summary>El valor como texto; "" si no está.</summary>
        public static string Texto(Dictionary<string, object> d, string clave)
        {
            object v;
            return d != null && d.TryGetValue(clave, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }

        /// <summary>El objeto JSON anidado; null si no está.</summary>
        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string clave)
        {
            object v;
            return d != null && d.TryGetValue(clave, out v) ? v as Dictionary<string, object> : null;
        }

        public static int Entero(Dictionary<string, object> d, string clave, int porDefecto)
        {
            object v;
            try { return d != null && d.TryGetValue(clave, out v) && v != null ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : porDefecto; }
            catch (Exception) { return porDefecto; }
        }

        public static bool Bool(Dictionary<string, object> d, string clave)
        {
            object v;
            try { return d != null && d.TryGetValue(clave, out v) && Convert.ToBoolean(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return false; }
        }
    }
}
