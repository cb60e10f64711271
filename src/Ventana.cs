/*
 * Hosts the counting panel in a WinForms window with an embedded WebView2 browser, driven by an
 * Agente that supplies the token, state and balloon notices. Mostrar shows the window and builds
 * the browser on first use through Asegurar. Cargar then either opens the server launcher page or,
 * when there is no token, renders a local HTML notice. After a server page loads, AlTerminar
 * checks that a CXLanzador object exists and calls its iniciar with the token, machine name and
 * version. The page answers through AlMensaje to lock closing or report a rejected token, and
 * closing hides the window unless Saliendo is set or Windows or the application is shutting down.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ConteoExpress {
    /// <summary>Ventana con WebView2 que muestra el panel del conteo.</summary>
    internal class Ventana : Form {
        /// <summary>
        /// SC_CLOSE is the system menu's Close command; the BloquearCierre setter greys it out
        /// while closing is locked and enables it again afterwards.
        /// </summary>
        private const int SC_CLOSE = 0xF060;
        private const int MF_BYCOMMAND = 0x0, MF_GRAYED = 0x1, MF_ENABLED = 0x0;
        [DllImport("user32.dll")] private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32.dll")] private static extern int EnableMenuItem(IntPtr hMenu, int uIDEnableItem, int uEnable);
        [DllImport("user32.dll")] private static extern bool FlashWindow(IntPtr hWnd, bool bInvert);

        private readonly Agente agente;
        private WebView2 web;
        private readonly Label aviso;
        /// <summary>
        /// preparando stops Asegurar from running twice while its async setup is in flight; lista
        /// becomes true once the browser is fully configured and is never cleared.
        /// </summary>
        private bool preparando, lista, bloquear;
        private string avisado = "";            // no repite el mismo aviso de escritorio
        /// <summary>
        /// paginaOk means the launcher page was initialised with tokenCargado, and Cargar skips
        /// navigation while both still hold; capturada makes the preview capture happen at most
        /// once per window.
        /// </summary>
        private bool paginaOk, capturada;
        private string tokenCargado;
        public bool Saliendo;                    // lo activa el icono al salir y al actualizar

        /// <summary>Mientras hay conteo la ventana no se puede cerrar (se queda minimizada).</summary>
        public bool BloquearCierre {
            get { return bloquear; }
            set {
                // Returning early on no change avoids repeated Win32 calls; any failure of the
                // menu call is ignored, leaving only the field updated.
                if (bloquear == value) return;
                bloquear = value;
                try { EnableMenuItem(GetSystemMenu(Handle, false), SC_CLOSE, bloquear ? MF_GRAYED : MF_ENABLED); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Only the most recent notice type is stored, so a type is suppressed only while no other
        /// type has been recorded after it.
        /// </summary>
        public bool YaAvisado(string tipo) { return avisado == tipo; }
        public void Avisado(string tipo) { avisado = tipo; }

        /// <summary>
        /// The label starts docked and visible as a placeholder; Asegurar later docks the browser
        /// over it and hides it, and Texto brings it back on top for errors.
        /// </summary>
        public Ventana(Agente a, Icon ico) {
            agente = a;
            Text = "Conteo Express";
            Icon = ico;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1180, 780);
            MinimumSize = new Size(900, 600);
            BackColor = Color.FromArgb(0xF3, 0xF6, 0xFB);

            aviso = new Label();
            aviso.Dock = DockStyle.Fill;
            aviso.TextAlign = ContentAlignment.MiddleCenter;
            aviso.Font = new Font("Segoe UI", 12);
            aviso.ForeColor = Color.FromArgb(0x1F, 0x27, 0x33);
            aviso.Padding = new Padding(40);
            aviso.Text = "Conectando…";
            Controls.Add(aviso);
        }

        // la ventana nunca se destruye: se esconde
        protected override void OnFormClosing(FormClosingEventArgs e) {
            // User closes are cancelled; a Windows shutdown, an ApplicationExitCall or a set
            // Saliendo lets the close go ahead.
            if (!Saliendo && e.CloseReason != CloseReason.WindowsShutDown
                && e.CloseReason != CloseReason.ApplicationExitCall) {
                e.Cancel = true;
                if (bloquear) {
                    FlashWindow(Handle, true);     // parpadea: hay un conteo en curso
                    agente.Globo("El conteo está pendiente",
                        "Esta ventana no se puede cerrar hasta terminar el conteo (o la justificación). Puedes minimizarla.",
                        ToolTipIcon.Warning);
                } else {
                    Hide();
                }
            }
            base.OnFormClosing(e);
        }

        public async void Mostrar() {
            try {
                // The window is restored and focused first, so the user sees it even while the
                // browser is still being prepared or its setup fails.
                if (!Visible) Show();
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
                BringToFront();
                // Cargar runs only when Asegurar reports a ready browser; a call made while
                // another setup is pending gets false and loads nothing.
                if (await Asegurar()) Cargar(false);
            } catch (Exception ex) {
                Registro.Escribir("No se pudo mostrar la ventana: " + ex);
            }
        }

        /// <summary>Tras un sondeo: si el panel muestra un problema local y ya hay token, reintenta.</summary>
        public void TrasSondeo() {
            // Requiring lista keeps web from being touched before Asegurar has finished; Cargar
            // itself skips navigation when the same token's page is already running.
            if (Visible && lista) Cargar(false);
        }

        private void Texto(string t) {
            aviso.Text = t;
            aviso.Visible = true;
            aviso.BringToFront();
        }

        /// <summary>Crea y prepara WebView2 la primera vez. Devuelve true si está listo.</summary>
        private async Task<bool> Asegurar() {
            if (lista) return true;
            // A second caller arriving while the first one awaits gets false at once instead of
            // creating a second browser.
            if (preparando) return false;
            preparando = true;
            try {
                string version = null;
                // Both a null result and an exception lead to the missing-runtime message below.
                try { version = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
                catch (Exception) { }
                if (String.IsNullOrEmpty(version)) {
                    Registro.Escribir("Falta Microsoft Edge WebView2 Runtime en este equipo.");
                    Texto("Falta un componente de Windows (Microsoft Edge WebView2 Runtime).\n\nAvisa a TI para que lo instale en este equipo.");
                    return false;
                }

                // A per-user data folder is created up front and passed to CreateAsync, so browser
                // profile data lives under this program's own folder.
                string carpeta = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ConteoExpress", "WebView2");
                Directory.CreateDirectory(carpeta);

                CoreWebView2Environment ent = await CoreWebView2Environment.CreateAsync(null, carpeta);
                web = new WebView2();
                web.Dock = DockStyle.Fill;
                Controls.Add(web);
                await web.EnsureCoreWebView2Async(ent);

                // Dev tools, context menus, browser shortcuts, zoom and autofill are switched off
                // so the panel behaves like an application screen rather than a browser.
                var s = web.CoreWebView2.Settings;
                s.AreDevToolsEnabled = false;
                s.AreDefaultContextMenusEnabled = false;
                s.IsStatusBarEnabled = false;
                s.IsZoomControlEnabled = false;
                s.AreBrowserAcceleratorKeysEnabled = false;
                s.IsPasswordAutosaveEnabled = false;
                s.IsGeneralAutofillEnabled = false;

                // Handlers are attached before any navigation, so the first Navigate is already
                // filtered by AlNavegar.
                web.CoreWebView2.NavigationStarting += AlNavegar;
                web.CoreWebView2.NavigationCompleted += AlTerminar;
                web.CoreWebView2.WebMessageReceived += AlMensaje;
                web.CoreWebView2.NewWindowRequested += delegate(object o, CoreWebView2NewWindowRequestedEventArgs e) {
                    e.Handled = true;   // nada de ventanas emergentes
                };

                web.BringToFront();
                aviso.Visible = false;
                lista = true;
                Registro.Escribir("Ventana lista (WebView2 " + version + ").");
                return true;
            } catch (Exception ex) {
                // Drops a control whose start failed, so the next Mostrar does not add another.
                if (web != null) { Controls.Remove(web); web.Dispose(); web = null; }
                Registro.Escribir("No se pudo iniciar WebView2: " + ex);
                Texto("No se pudo iniciar la ventana del conteo.\n\n" + ex.Message + "\n\nAvisa a TI.");
                return false;
            } finally {
                // Cleared on every path, so a failed attempt can be retried by the next Mostrar.
                preparando = false;
            }
        }

        /// <summary>Navega a la página del servidor si el token ha cambiado (o si se pide recargar).</summary>
        private void Cargar(bool forzar) {
            string tk = agente.Token;
            if (String.IsNullOrEmpty(tk)) {
                // sin token no hay panel: el problema aparece dentro de la página
                paginaOk = false;
                tokenCargado = null;
                // The agent's state becomes the title, and its problem text the body, falling back
                // to a connecting message when Problema is empty.
                Local(agente.Estado, agente.Problema != "" ? agente.Problema : "Conectando con el servidor…");
                return;
            }
            if (!forzar && paginaOk && tokenCargado == tk) return;    // no interrumpir al que está contando
            // tokenCargado is recorded before navigating because AlTerminar sends that value to
            // the page; paginaOk stays false until that hand-off succeeds.
            paginaOk = false;
            tokenCargado = tk;
            web.CoreWebView2.Navigate(Config.Servidor + "/frontend/lanzador.php?v=" + Uri.EscapeDataString("0.2.1"));
        }

        /// <summary>Muestra una página local cuando no hay conexión con el servidor.</summary>
        private void Local(string titulo, string texto) {
            // Every dynamic value passes through HtmlEncode before it is joined into the markup.
            string html = "<!DOCTYPE html><html lang='es'><head><meta charset='utf-8'><style>"
                + "body{font-family:'Segoe UI',Arial,sans-serif;background:#f3f6fb;color:#1f2733;margin:0;"
                + "display:flex;min-height:100vh;align-items:center;justify-content:center}"
                + ".c{max-width:640px;background:#fff;border:1px solid #e3e8ef;border-radius:12px;padding:32px 36px;"
                + "box-shadow:0 2px 8px rgba(16,38,76,.07)}h1{font-size:20px;margin:0 0 12px}"
                + "p{margin:0 0 10px;line-height:1.5;color:#5b6675}small{color:#5b6675}</style></head><body>"
                + "<div class='c'><h1>" + WebUtility.HtmlEncode(titulo) + "</h1>"
                + "<p>" + WebUtility.HtmlEncode(texto) + "</p>"
                + "<small>Equipo " + WebUtility.HtmlEncode(Config.Equipo)
                + " · servidor " + WebUtility.HtmlEncode(Config.Servidor)
                + " · lanzador 0.2.1</small></div></body></html>";
            // A failure is only logged, and whatever was on screen stays there.
            try { web.NavigateToString(html); }
            catch (Exception ex) { Registro.Escribir("No se pudo mostrar la página local: " + ex.Message); }
        }

        // Solo se navega dentro del servidor del conteo y páginas locales.
        private void AlNavegar(object o, CoreWebView2NavigationStartingEventArgs e) {
            string url = e.Uri ?? "";
            // The server prefix includes a trailing slash, so a host that merely begins with the
            // server text does not match; about: and data: addresses are also allowed.
            bool dentro = url.StartsWith(Config.Servidor + "/", StringComparison.OrdinalIgnoreCase)
                        || url.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
                        || url.StartsWith("data:", StringComparison.OrdinalIgnoreCase);
            if (!dentro) {
                e.Cancel = true;
                Registro.Escribir("Navegación bloqueada: " + url);
            }
        }

        private async void AlTerminar(object o, CoreWebView2NavigationCompletedEventArgs e) {
            try {
                string url = web.Source != null ? web.Source.ToString() : "";
                // Only server pages go on, so the completion of a local notice page returns here
                // untouched.
                if (!url.StartsWith(Config.Servidor + "/", StringComparison.OrdinalIgnoreCase)) return;
                if (!e.IsSuccess) {
                    Registro.Escribir("No cargó la ventana del servidor: " + e.WebErrorStatus);
                    Local("Sin conexión con el servidor",
                        "No se pudo abrir la ventana del conteo (" + e.WebErrorStatus + "). Se reintenta solo cada minuto.");
                    return;
                }

                // ExecuteScriptAsync returns the result as JSON, so a defined object comes back as
                // the quoted text "object", quotes included.
                string existe = await web.CoreWebView2.ExecuteScriptAsync("typeof CXLanzador");
                if (existe != "\"object\"") {
                    // respondió, pero no es la página del lanzador
                    Registro.Escribir("El servidor no devolvió la ventana del lanzador en " + url);
                    Local("El servidor no respondió la ventana del conteo",
                        "Revisa con TI la dirección del servidor configurada en este equipo.");
                    return;
                }

                var datos = new Dictionary<string, object>();
                datos["token"] = tokenCargado;
                datos["hostname"] = Config.Equipo;
                datos["version"] = "0.2.1";
                // JavaScriptSerializer turns the dictionary into a JSON object literal such as
                // {"token":"abc","hostname":"PC1","version":"0.2.1"}, which is valid as the
                // iniciar argument.
                string js = "CXLanzador.iniciar(" + new JavaScriptSerializer().Serialize(datos) + ");";
                await web.CoreWebView2.ExecuteScriptAsync(js);
                // Set only after iniciar returns, so a later Cargar with the same token leaves the
                // running page alone.
                paginaOk = true;

                // captura de prueba
                if (Programa.Captura != null && !capturada) {
                    capturada = true;
                    // Waits six seconds, then writes a PNG preview of the page to the file named
                    // by Programa.Captura.
                    await Task.Delay(6000);
                    using (var f = File.Create(Programa.Captura))
                        await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, f);
                    Registro.Escribir("Captura guardada en " + Programa.Captura);
                }
            } catch (Exception ex) {
                // Any failure in these awaits is only logged, because an async void handler has no
                // caller to report to.
                Registro.Escribir("Error al iniciar la página: " + ex);
            }
        }

        private void AlMensaje(object o, CoreWebView2WebMessageReceivedEventArgs e) {
            try {
                var js = new JavaScriptSerializer();
                var d = js.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                string ev = Api.Texto(d, "evento");
                if (ev == "estado") {
                    // An estado message syncs the close lock and the title; for example, tienda
                    // "Centro" gives "Conteo Express — Centro", and an empty store leaves the bare
                    // name.
                    BloquearCierre = Api.Bool(d, "bloquear_cierre");
                    string tienda = Api.Texto(d, "tienda");
                    Text = "Conteo Express" + (tienda != "" ? " — " + tienda : "");
                } else if (ev == "token_invalido") {
                    Registro.Escribir("La página avisó que el token ya no es válido.");
                    // Clearing paginaOk makes the next Cargar navigate again instead of treating
                    // the page as current.
                    paginaOk = false;
                    agente.TokenInvalido();
                }
            } catch (Exception ex) {
                Registro.Escribir("Mensaje de la página no entendido: " + ex.Message);
            }
        }
    }
}
