// Sustituto de Microsoft.Web.WebView2 (el control de Edge) para equipos sin Windows: no es un
// navegador. Tiene solo lo que usa Ventana: trae la página por HTTP, muestra su texto, corre sus
// <script> en Jint y entrega lo que mandan con window.chrome.webview.postMessage.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jint;
using Jint.Native;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2CapturePreviewImageFormat { Png }
    public enum CoreWebView2WebErrorStatus { Unknown, Timeout, CannotConnect }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Returns a fixed text; the real method reports the installed WebView2 runtime version and
        /// throws when none is installed.
        /// </summary>
        public static string GetAvailableBrowserVersionString() { return "sustituto con Jint"; }

        /// <summary>
        /// Both folder arguments are ignored here, while the real environment uses them for the
        /// browser executable and the user data.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string carpetaNavegador, string carpetaDatos)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>
    /// These settings are only stored; nothing in this stub reads them, whereas the real control
    /// changes its behavior with them.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 control;
        private readonly List<string> mensajes = new List<string>();
        private Engine motor;
        private int navegaciones;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
#pragma warning disable 67 // las páginas no pueden abrir ventanas aquí
        /// <summary>
        /// Never raised in this stub; the real control raises it when a page tries to open a new
        /// window.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore 67

        internal CoreWebView2(WinForms.WebView2 control)
        {
            this.control = control;
            motor = NuevoMotor();
        }

        public void Navigate(string uri) { Navegar(new Uri(uri), null); }

        /// <summary>Como el control real: avisa el inicio (que se puede cancelar) y termina después.</summary>
        internal async void Navegar(Uri uri, string html)
        {
            var inicio = new CoreWebView2NavigationStartingEventArgs { Uri = uri.ToString() };
            NavigationStarting?.Invoke(this, inicio);
            if (inicio.Cancel) return;
            int esta = ++navegaciones;
            control.Source = uri;
            var fin = new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true };
            try
            {
                if (html != null) await Task.Yield();
                else html = await Task.Run(delegate { using (var web = new WebClient { Encoding = Encoding.UTF8 }) return web.DownloadString(uri); });
            }
            catch (Exception ex)
            {
                WebException w = ex as WebException;
                fin.IsSuccess = false;
                fin.WebErrorStatus = w == null || w.Response != null ? CoreWebView2WebErrorStatus.Unknown
                    : w.Status == WebExceptionStatus.Timeout ? CoreWebView2WebErrorStatus.Timeout : CoreWebView2WebErrorStatus.CannotConnect;
                html = "";
            }
            if (esta != navegaciones) return; // otra navegación la reemplazó

            string texto = Regex.Replace(html, @"<(head|script|style)\b[\s\S]*?</\1\s*>", "", RegexOptions.IgnoreCase);
            texto = Regex.Replace(texto, @"<(br|/p|/h\d|/div|/li)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            control.Text = WebUtility.HtmlDecode(Regex.Replace(texto, "<[^>]*>", "")).Trim();
            motor = NuevoMotor();
            foreach (Match m in Regex.Matches(html, @"<script\b[^>]*>([\s\S]*?)</script\s*>", RegexOptions.IgnoreCase))
                Ejecutar(m.Groups[1].Value);
            NavigationCompleted?.Invoke(this, fin);
            Entregar();
        }

        /// <summary>
        /// Runs the script at once and returns an already finished task, where the real call runs
        /// it asynchronously in the page.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string js)
        {
            string json = Ejecutar(js);
            Entregar();
            return Task.FromResult(json);
        }

        /// <summary>
        /// Paints the control's text instead of the rendered page, and always writes PNG whatever
        /// the format argument.
        /// </summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat formato, Stream destino)
        {
            using (Bitmap imagen = new Bitmap(Math.Max(1, control.Width), Math.Max(1, control.Height)))
            {
                using (Graphics g = Graphics.FromImage(imagen)) control.Pintar(g);
                imagen.Save(destino, ImageFormat.Png);
            }
            return Task.FromResult(0);
        }

        private Engine NuevoMotor()
        {
            Engine nuevo = new Engine();
            nuevo.SetValue("__postMessage", new Action<JsValue>(delegate(JsValue x) { mensajes.Add(AJson(nuevo, x)); }));
            nuevo.Execute("var window = this; window.chrome = { webview: { postMessage: __postMessage } };");
            return nuevo;
        }

        /// <summary>Corre un script de la página y devuelve su resultado en JSON ("null" si falla, como el real).</summary>
        private string Ejecutar(string js)
        {
            try { return AJson(motor, motor.Execute(js).GetCompletionValue()); }
            catch (Exception) { return "null"; }
        }

        private static string AJson(Engine motor, JsValue valor)
        {
            JsValue json = motor.Json.Stringify(JsValue.Undefined, new[] { valor });
            return json.IsUndefined() ? "null" : json.AsString();
        }

        /// <summary>Los mensajes de la página llegan en el hilo de la interfaz, después del script.</summary>
        private void Entregar()
        {
            foreach (string json in mensajes)
            {
                var e = new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json };
                control.BeginInvoke(new Action(delegate { WebMessageReceived?.Invoke(this, e); }));
            }
            mensajes.Clear();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>El control: muestra el texto de la página actual.</summary>
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source { get; internal set; }

        public WebView2()
        {
            BackColor = Color.White;
            Font = new Font(FontFamily.GenericSansSerif, 12);
        }

        /// <summary>
        /// The environment argument is ignored.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment entorno)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        public void NavigateToString(string html) { CoreWebView2.Navegar(new Uri("about:blank"), html); }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) { Pintar(e.Graphics); }

        internal void Pintar(Graphics g)
        {
            g.Clear(BackColor);
            TextRenderer.DrawText(g, Text, Font, Rectangle.Inflate(ClientRectangle, -30, -30), ForeColor, TextFormatFlags.WordBreak);
        }
    }
}
