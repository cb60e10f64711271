/*
 * Tests for the tray agent. Each test builds a Servidor from a JSON text written with single
 * quotes and starts a Corrida pointed at its Url. It then polls with Corrida.Esperar until the
 * agent reaches a given Tienda or Estado. Only then does it check public properties, private
 * fields read by name through Corrida.Campo, the token kept by Almacen and the log text in
 * Bitacora. Calls that act on the agent or read its Timer go through c.En.
 */
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ConteoExpress;
using Xunit;

namespace Pruebas
{
    public class PruebasAgente
    {
        /// <summary>
        /// Starting data: polls every 5 seconds, key CLAVE binds to Centro, and Centro has a CONTEO
        /// with abrir false.
        /// </summary>
        private const string Centro = "{'sondeo_seg':5,'claves':{'CLAVE':'Centro'},'tiendas':{'Centro':{'tipo':'CONTEO','abrir':false}}}";

        [Fact]
        public void PrimerArranqueLigaElEquipoYSalirLoCierra()
        {
            using (var s = new Servidor(Centro))
            using (var c = new Corrida(s.Url))
            {
                Corrida.Esperar(() => c.Agente.Tienda == "Centro");
                Assert.Equal(c.Agente.Token, Almacen.LeerToken());
                Assert.StartsWith("Conteo Express listo", Corrida.Campo<string>(c.Agente, "ultimoGlobo"));
                Assert.StartsWith("Conteo Express — Centro", Corrida.Campo<NotifyIcon>(c.Agente, "icono").Text);
                Assert.Contains("Equipo registrado para Centro", c.Bitacora);

                Assert.True(c.Salir());
                Assert.Contains("Cierre pedido con /salir.", c.Bitacora);
            }
        }

        [Fact]
        public void LosSondeosSiguenAlServidorConElToken()
        {
            using (var s = new Servidor(Centro))
            using (var c = new Corrida(s.Url))
            {
                Corrida.Esperar(() => c.Agente.Estado == "Sin pendientes");
                // The agent keeps its own interval per state rather than copying sondeo_seg. It is
                // 15 here though the data says 5, 600 below though the data says 1000, and 60 once
                // a count must be attended.
                Assert.Equal(15, Corrida.Campo<int>(c.Agente, "sondeoSeg"));

                s.Datos("{'sondeo_seg':1000,'claves':{},'tiendas':{'Centro':{'tipo':'SIN_CONTEO'}}}");
                // Forces an immediate poll so the new data is read without waiting out the current
                // interval.
                c.En(() => { c.Agente.SondearYa(); return 0; });
                Corrida.Esperar(() => c.Agente.Estado == "Sin conteo activo");
                Assert.Equal(600, Corrida.Campo<int>(c.Agente, "sondeoSeg"));

                s.Datos("{'claves':{},'tiendas':{'Centro':{'tipo':'CONTEO','abrir':true}}}");
                c.En(() => { c.Agente.SondearYa(); return 0; });
                Corrida.Esperar(() => c.Agente.Estado == "Hay un conteo que atender");
                Assert.Equal(60, Corrida.Campo<int>(c.Agente, "sondeoSeg"));
                // Sin claves en los datos, solo el token guardado pudo seguir identificando al equipo.
                Assert.Single(Regex.Matches(c.Bitacora, "Equipo registrado"));
            }
        }

        [Fact]
        public void UnTokenQueElServidorYaNoConoceSeCambiaConLaClave()
        {
            using (var s = new Servidor(Centro))
            using (var c = new Corrida(s.Url, token: "olvidado"))
            {
                Corrida.Esperar(() => c.Agente.Tienda == "Centro");
                Assert.Contains("rechazó el token (401)", c.Bitacora);
                Assert.NotEqual("olvidado", c.Agente.Token);
                Assert.Equal(c.Agente.Token, Almacen.LeerToken());
            }
        }

        [Fact]
        public void ConClaveEquivocadaElEquipoQuedaSinTienda()
        {
            using (var s = new Servidor(Centro))
            using (var c = new Corrida(s.Url, "EQUIVOCADA"))
            {
                Corrida.Esperar(() => c.Agente.Estado == "Este equipo no está ligado a una tienda");
                Assert.EndsWith("[clave_desconocida]", c.Agente.Problema);
                Assert.Null(c.Agente.Token);
                // The timer is expected at 300000 ms, that is five minutes, while the equipment is
                // bound to no store.
                Assert.Equal(300000, c.En(() => Corrida.Campo<Timer>(c.Agente, "reloj").Interval));
            }
        }

        [Fact]
        public void SinServidorOSinConfigurar()
        {
            // The server is created but not started, so its Url cannot be reached. An empty Url in
            // the second Corrida gives the unconfigured state instead.
            using (var s = new Servidor(Centro, arrancar: false))
            using (var c = new Corrida(s.Url))
                Corrida.Esperar(() => c.Agente.Estado == "Sin conexión con el servidor");
            using (var c = new Corrida(""))
            {
                Corrida.Esperar(() => c.Agente.Estado == "Sin configurar");
                Assert.StartsWith("Conteo Express sin configurar", Corrida.Campo<string>(c.Agente, "ultimoGlobo"));
            }
        }
    }
}
