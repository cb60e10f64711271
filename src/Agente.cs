/*
 * Runs a tray-resident agent that keeps polling a server on a WinForms timer whether or not its
 * window is visible. The constructor creates the window handle, tray icon and menu, listens on two
 * named local events so another process can ask it to show the window or quit, loads the stored
 * token and starts the timer. Each tick stops the timer and awaits Sondear, which posts the
 * machine's status off the UI thread, updates the shared Estado, Problema, Tienda and token
 * fields, and rearms the timer from its finally block. Salir sets the saliendo flag, which the
 * scheduling paths check, before closing the window and ending the message loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ConteoExpress
{
    /// <summary>
    /// [0.2.1] El proceso residente. Ya NO depende del navegador ni de la ventana para seguir vivo:
    /// un temporizador sondea el servidor cada N segundos mientras la app corre, haya ventana o no.
    /// </summary>
    internal class Agente : ApplicationContext
    {
        private readonly NotifyIcon icono;
        private readonly System.Windows.Forms.Timer reloj;
        private readonly Ventana ventana;
        private readonly EventWaitHandle evMostrar;
        private readonly EventWaitHandle evSalir;
        private string token;
        /// <summary>
        /// Guards against overlapping polls: set at the start of Sondear and cleared in its finally
        /// block, and SondearYa refuses to reschedule while it is true.
        /// </summary>
        private bool sondeando;
        /// <summary>
        /// One-shot request to show the window once the first poll ends; it is consumed either
        /// after a successful reply or in the finally block.
        /// </summary>
        private bool mostrarAlIniciar;
        /// <summary>
        /// Set only by Salir and checked by Siguiente, SondearYa, Sondear and MostrarVentana, so
        /// nothing is rescheduled or shown after exit begins.
        /// </summary>
        private bool saliendo;
        /// <summary>
        /// Interval taken from the server, clamped to 15–600 seconds in Sondear; 60 until the first
        /// successful reply.
        /// </summary>
        private int sondeoSeg = 60;
        /// <summary>
        /// Title plus text of the last balloon shown, used by Globo to suppress an immediate
        /// repeat.
        /// </summary>
        private string ultimoGlobo = "";

        public string Token { get { return token; } }
        public DateTime? UltimoContacto;
        public string Tienda = "";
        public string Estado = "Conectando con el servidor…";
        public string Problema = "";

        public Agente(bool mostrar)
        {
            mostrarAlIniciar = mostrar;

            Icon ventanaIcono = SystemIcons.Application;
            try { ventanaIcono = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

            ventana = new Ventana(this, ventanaIcono);
            // Reading Handle forces the window handle to exist without showing the window;
            // EnInterfaz drops actions when IsHandleCreated is false, so without this the event
            // callbacks would do nothing.
            GC.KeepAlive(ventana.Handle); // se crea SIEMPRE antes de usarla, para poder invocarla desde otros hilos

            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem abrir = new ToolStripMenuItem("Abrir Conteo Express");
            abrir.Font = new Font(abrir.Font, FontStyle.Bold);
            abrir.Click += delegate(object sender, EventArgs e) { MostrarVentana(); };
            ToolStripMenuItem estadoMenu = new ToolStripMenuItem("Estado de este equipo…");
            estadoMenu.Click += delegate(object sender, EventArgs e) { MostrarEstado(); };
            menu.Items.Add(abrir);
            menu.Items.Add(estadoMenu);

            icono = new NotifyIcon();
            icono.Icon = ventanaIcono;
            icono.Text = "Conteo Express";
            icono.ContextMenuStrip = menu;
            icono.Visible = true;
            icono.DoubleClick += delegate(object sender, EventArgs e) { MostrarVentana(); };

            // Named auto-reset events in the Local namespace let another process in the same
            // session signal this instance; each Set wakes the registered wait once.
            evMostrar = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\ConteoExpress.Mostrar");
            evSalir = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\ConteoExpress.Salir");
            ThreadPool.RegisterWaitForSingleObject(evMostrar, delegate(object estado, bool porTimeout)
            {
                // [0.2.1] Este callback corre en un hilo del ThreadPool: tocar la ventana desde ahí
                //         no es seguro. Se lleva al hilo de la interfaz.
                EnInterfaz(delegate { MostrarVentana(); });
            }, null, Timeout.Infinite, false);
            // Exit is also marshalled to the UI thread because Salir stops the timer and touches
            // the icon and window.
            ThreadPool.RegisterWaitForSingleObject(evSalir, delegate(object estado, bool porTimeout)
            {
                EnInterfaz(delegate { Salir(); });
            }, null, Timeout.Infinite, false);

            // A null or empty token makes the next poll a registration request.
            token = Almacen.LeerToken();

            reloj = new System.Windows.Forms.Timer();
            reloj.Interval = 400; // arranca casi de inmediato; luego se acomoda a sondeo_seg
            reloj.Tick += async delegate(object sender, EventArgs e)
            {
                // Stopping before the await prevents further ticks while the request runs;
                // Sondear's finally restarts the timer through Siguiente.
                reloj.Stop();
                await Sondear();
            };
            reloj.Start();
        }

        /// <summary>[0.2.1] Lleva una acción al hilo de la interfaz de forma segura.</summary>
        private void EnInterfaz(Action a)
        {
            try
            {
                // When the handle is missing or the window is disposed the action is silently
                // dropped, and exceptions from BeginInvoke during shutdown are swallowed.
                if (ventana.IsHandleCreated && !ventana.IsDisposed) ventana.BeginInvoke(a);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// [0.2.1] Globo de aviso sobre la bandeja. No repite el mismo mensaje dos veces seguidas.
        /// </summary>
        public void Globo(string titulo, string texto, ToolTipIcon tipo)
        {
            // The key is a plain concatenation, so only the message immediately before is
            // compared; any different balloon replaces it and lets the earlier one show again.
            if (titulo + texto == ultimoGlobo) return;
            ultimoGlobo = titulo + texto;
            try { icono.ShowBalloonTip(10000, titulo, texto.Length > 250 ? texto.Substring(0, 250) : texto, tipo); }
            catch (Exception) { }
        }

        private void Pista()
        {
            string sugerencia = "Conteo Express" + (Tienda != "" ? " — " + Tienda : "") + "\n" + Estado;
            // The newline and the store name count toward the 63 characters, so a long store name
            // can cut Estado off entirely.
            icono.Text = sugerencia.Length > 63 ? sugerencia.Substring(0, 63) : sugerencia; // límite del Tooltip de Windows
        }

        private void Siguiente(int segundos)
        {
            if (saliendo) return;
            // Takes seconds and converts to milliseconds; zero or negative becomes 1 second, e.g.
            // 0 gives 1000 ms.
            reloj.Interval = Math.Max(1, segundos) * 1000;
            reloj.Start();
        }

        /// <summary>[0.2.1] Adelanta el siguiente sondeo.</summary>
        public void SondearYa()
        {
            // If a poll is already running nothing changes; that poll's finally block schedules
            // the next one at its own interval.
            if (saliendo || sondeando) return;
            reloj.Stop();
            reloj.Interval = 200;
            reloj.Start();
        }

        private async Task Sondear()
        {
            if (sondeando || saliendo) return;
            sondeando = true;
            // Defaults to the current interval; each branch may override it, and the finally block
            // hands the final value to Siguiente.
            int espera = sondeoSeg;
            try
            {
                if (Config.Servidor == "")
                {
                    Estado = "Sin configurar";
                    Problema = "Falta la dirección del servidor en ConteoExpress.ini ([Lanzador] Servidor=). Reinstala el lanzador o avisa a TI.";
                    Globo("Conteo Express sin configurar", Problema, ToolTipIcon.Error);
                    espera = 300;
                    // Returning inside try still runs finally, so the timer is rearmed for 300
                    // seconds.
                    return;
                }
                Dictionary<string, object> datos = new Dictionary<string, object>();
                datos["hostname"] = Config.Equipo;
                datos["version"] = "0.2.1";
                datos["resumen"] = 1;
                bool registrando = String.IsNullOrEmpty(token);
                // The installation key is sent only when registering, and only if one is
                // configured.
                if (registrando && Config.Clave != "") datos["clave_instalacion"] = Config.Clave;
                // A local copy gives the background call a fixed token even if the field is reset
                // on the UI thread meanwhile.
                string t = token;
                Respuesta r = await Task.Run(delegate { return Api.Post("estado.php", datos, t); });
                // If Salir ran during the request the reply is discarded; the finally block still
                // runs but Siguiente returns early.
                if (saliendo) return;

                // Status 0 is treated as no connection: no balloon, and the retry keeps the
                // current interval.
                if (r.Status == 0)
                {
                    Estado = "Sin conexión con el servidor";
                    Problema = "No hay conexión con " + Config.Servidor + " (" + r.Mensaje + "). Se reintenta solo.";
                    return;
                }
                // Clears the stored token, lifts the close lock and retries in 2 seconds, which
                // turns the next poll into a registration.
                if (r.Status == 401)
                {
                    Registro.Escribir("El servidor rechazó el token (401): se vuelve a registrar el equipo.");
                    token = null;
                    Almacen.BorrarToken();
                    ventana.BloquearCierre = false;
                    Estado = "Volviendo a registrar el equipo…";
                    espera = 2;
                    return;
                }
                // Any other failed reply unlinks the store and backs off to 300 seconds.
                if (!r.Exito)
                {
                    string motivo = Api.Texto(r.Datos, "motivo");
                    Estado = "Este equipo no está ligado a una tienda";
                    Problema = r.Mensaje + (motivo != "" ? " [" + motivo + "]" : "");
                    Tienda = "";
                    ventana.BloquearCierre = false;
                    Registro.Escribir("Rechazado (HTTP " + r.Status + "): " + Problema);
                    Globo("Conteo Express: equipo sin tienda", r.Mensaje, ToolTipIcon.Warning);
                    espera = 300; // sin tienda no sirve de nada preguntar cada minuto
                    return;
                }

                Dictionary<string, object> registro = Api.Obj(r.Datos, "registro");
                // Only a non-empty token in the registration block replaces and persists the
                // current token.
                if (registro != null && Api.Texto(registro, "token") != "")
                {
                    token = Api.Texto(registro, "token");
                    Almacen.GuardarToken(token);
                    Registro.Escribir("Equipo registrado para " + Api.Texto(registro, "tienda") + " (" + Api.Texto(registro, "detalle") + ")");
                    Globo("Conteo Express listo", "Este equipo quedó ligado a " + Api.Texto(registro, "tienda") + ".", ToolTipIcon.Info);
                }

                Dictionary<string, object> pantalla = Api.Obj(r.Datos, "pantalla");
                Dictionary<string, object> ventanaRemota = Api.Obj(r.Datos, "ventana");
                Dictionary<string, object> equipo = Api.Obj(r.Datos, "equipo");
                Tienda = Api.Texto(equipo, "pdv");
                // Clamped to 15–600 with 60 passed as fallback: 5 gives 15, 900 gives 600.
                sondeoSeg = Math.Max(15, Math.Min(600, Api.Entero(r.Datos, "sondeo_seg", 60)));
                espera = sondeoSeg;
                UltimoContacto = DateTime.Now;
                Problema = "";

                string tipo = Api.Texto(pantalla, "tipo");
                bool abrir = Api.Bool(ventanaRemota, "abrir");
                Estado = abrir ? "Hay un conteo que atender" : (tipo == "SIN_CONTEO" ? "Sin conteo activo" : "Sin pendientes");
                ventana.BloquearCierre = Api.Bool(ventanaRemota, "bloquear_cierre");

                // Opens the window when the server asks and it is hidden, or when it is minimized
                // and YaAvisado has not seen this screen type; otherwise the window only
                // refreshes.
                if (abrir && (!ventana.Visible || (ventana.WindowState == FormWindowState.Minimized && !ventana.YaAvisado(tipo))))
                {
                    Registro.Escribir("El servidor pide atención (" + tipo + "): se abre la ventana.");
                    MostrarVentana();
                }
                else
                {
                    ventana.TrasSondeo();
                }
                // Passes the current type, or an empty string when no attention is requested, so
                // the YaAvisado check above sees what was last reported.
                ventana.Avisado(abrir ? tipo : "");

                // The startup request is honoured after the first successful reply.
                if (mostrarAlIniciar) { mostrarAlIniciar = false; MostrarVentana(); }
            }
            catch (Exception ex)
            {
                Registro.Escribir("Error en el sondeo: " + ex.ToString());
            }
            finally
            {
                sondeando = false;
                Pista();
                // Covers failed polls and early returns, so the startup request is still honoured
                // exactly once.
                if (mostrarAlIniciar && !saliendo) { mostrarAlIniciar = false; MostrarVentana(); }
                Siguiente(espera);
            }
        }

        public void MostrarVentana()
        {
            if (saliendo) return;
            ventana.Mostrar();
        }

        /// <summary>El servidor rechazó el token: se vuelve a registrar con la clave de instalación.</summary>
        public void TokenInvalido()
        {
            // Same reset as the 401 branch, but triggered from outside the poll and followed by an
            // immediate poll.
            token = null;
            Almacen.BorrarToken();
            ventana.BloquearCierre = false;
            SondearYa();
        }

        private void MostrarEstado()
        {
            StringBuilder texto = new StringBuilder();
            texto.AppendLine("Equipo: " + Config.Equipo);
            texto.AppendLine("Tienda: " + (Tienda != "" ? Tienda : "(sin ligar)"));
            texto.AppendLine("Estado: " + Estado);
            if (Problema != "") texto.AppendLine().AppendLine(Problema).AppendLine();
            texto.AppendLine("Servidor: " + (Config.Servidor != "" ? Config.Servidor : "(sin configurar)"));
            texto.AppendLine("Última respuesta del servidor: " + (UltimoContacto.HasValue ? UltimoContacto.Value.ToString("dd/MM/yyyy HH:mm:ss") : "ninguna todavía"));
            texto.AppendLine("Consulta cada " + sondeoSeg + " s · lanzador 0.2.1");
            texto.AppendLine("Token del equipo: " + Almacen.Origen);
            texto.AppendLine("Si este programa se cierra, Windows lo vuelve a abrir en 5 minutos o menos.");
            texto.AppendLine("Bitácora: " + Registro.Ruta);
            // The warning icon is used whenever Problema is set.
            MessageBox.Show(texto.ToString(), "Conteo Express — estado de este equipo", MessageBoxButtons.OK, Problema != "" ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        private void Salir()
        {
            // Repeated exit signals are ignored after the first.
            if (saliendo) return;
            saliendo = true;
            Registro.Escribir("Cierre pedido con /salir.");
            reloj.Stop();
            icono.Visible = false;
            ventana.Saliendo = true;
            ventana.Close();
            // Ends the message loop owned by this ApplicationContext, which ends the application's
            // run.
            ExitThread();
        }
    }
}
