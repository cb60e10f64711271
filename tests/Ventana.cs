/*
 * Tests for the window that shows the store panel through the WebView2 control, which each test
 * reaches through the private field "web". Every test fills the '%' in Conteo with true or false
 * for bloquear_cierre. It then waits in EsperarPanel until the window is visible and titled for
 * Centro before closing, navigating or reopening it. Everything that touches the window or the
 * control runs through c.En.
 */
using System.IO;
using ConteoExpress;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Pruebas
{
    public class PruebasVentana
    {
        /// <summary>
        /// '%' is a placeholder replaced by each test with true or false; 'abrir':true makes the
        /// server ask for the window to open.
        /// </summary>
        private const string Conteo = "{'claves':{'CLAVE':'Centro'},'tiendas':{'Centro':{'tipo':'CONTEO','abrir':true,'bloquear_cierre':%}}}";

        private static WebView2 Web(Corrida c) { return Corrida.Campo<WebView2>(c.Ventana, "web"); }

        private static void EsperarPanel(Corrida c)
        {
            Corrida.Esperar(() => c.En(() => c.Ventana.Visible && c.Ventana.Text == "Conteo Express — Centro"));
        }

        [Fact]
        public void ElServidorAbreLaVentanaConElPanelYNoSeCierraConConteo()
        {
            // GetTempFileName creates the file, so it is deleted first. This lets the later wait
            // see a new, non-empty file written because Programa.Captura is set.
            string captura = Path.GetTempFileName();
            File.Delete(captura);
            Programa.Captura = captura;
            try
            {
                using (var s = new Servidor(Conteo.Replace("%", "true")))
                using (var c = new Corrida(s.Url))
                {
                    EsperarPanel(c);
                    Assert.True(c.Ventana.BloquearCierre);
                    // With bloquear_cierre true, Close must leave the window visible and set a
                    // balloon text about the pending count.
                    c.En(() => { c.Ventana.Close(); return 0; });
                    Assert.True(c.En(() => c.Ventana.Visible));
                    Assert.StartsWith("El conteo está pendiente", Corrida.Campo<string>(c.Agente, "ultimoGlobo"));

                    // A page outside the server is expected to be cancelled at NavigationStarting
                    // and logged, not loaded.
                    c.En(() => { Web(c).CoreWebView2.Navigate("http://fuera.invalid/"); return 0; });
                    Assert.Contains("Navegación bloqueada: http://fuera.invalid/", c.Bitacora);

                    Corrida.Esperar(() => File.Exists(captura) && new FileInfo(captura).Length > 0);
                }
            }
            finally
            {
                // Programa.Captura is static, so it is reset here even when an assertion fails,
                // keeping other tests from capturing.
                Programa.Captura = null;
                File.Delete(captura);
            }
        }

        [Fact]
        public void SinConteoPendienteCerrarEscondeYElMenuLaAbre()
        {
            using (var s = new Servidor(Conteo.Replace("%", "false")))
            using (var c = new Corrida(s.Url))
            {
                EsperarPanel(c);
                c.En(() => { c.Ventana.Close(); return 0; });
                Assert.False(c.En(() => c.Ventana.Visible));
                c.En(() => { c.Agente.MostrarVentana(); return 0; });
                Assert.True(c.En(() => c.Ventana.Visible));
            }
        }

        [Fact]
        public void UnTokenQueLaPaginaNoConoceVuelveARegistrarElEquipo()
        {
            using (var s = new Servidor(Conteo.Replace("%", "false")))
            using (var c = new Corrida(s.Url))
            {
                EsperarPanel(c);
                string anterior = c.Agente.Token;
                s.OlvidarTokens();
                // The title is cleared first so the next EsperarPanel waits for the reload to set
                // it again instead of passing at once.
                c.En(() => { c.Ventana.Text = ""; Web(c).CoreWebView2.Navigate(s.Url + "/frontend/lanzador.php"); return 0; });
                EsperarPanel(c);
                Assert.Contains("La página avisó que el token ya no es válido.", c.Bitacora);
                Assert.NotEqual(anterior, c.Agente.Token);
            }
        }

        [Fact]
        public void SinServidorMuestraLaPaginaLocalYLuegoElPanel()
        {
            // abrir is false and the server is not started, so only mostrar: true opens the
            // window. It must first show local text about the missing connection, then the panel
            // once the server runs and a poll is forced.
            using (var s = new Servidor(Conteo.Replace("%", "false").Replace("'abrir':true", "'abrir':false"), arrancar: false))
            using (var c = new Corrida(s.Url, mostrar: true))
            {
                Corrida.Esperar(() => c.En(() => Web(c) != null && Web(c).Text.StartsWith("Sin conexión con el servidor")));
                s.Arrancar();
                c.En(() => { c.Agente.SondearYa(); return 0; });
                EsperarPanel(c);
                Assert.StartsWith("Panel del conteo", c.En(() => Web(c).Text));
            }
        }
    }
}
