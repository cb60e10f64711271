using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ConteoExpress;
using Xunit;

// Todas comparten Config, la bitácora y el token: una a la vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pruebas
{
    /// <summary>El servidor sustituto de stubs/servidor, copiado con sus propios datos, en un puerto libre.</summary>
    internal sealed class Servidor : IDisposable
    {
        private readonly string carpeta = Path.Combine(Path.GetTempPath(), "cx-" + Guid.NewGuid().ToString("N"));
        private readonly int puerto;
        private Process php;

        public Servidor(string datos, bool arrancar = true)
        {
            string origen = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "servidor");
            Directory.CreateDirectory(Path.Combine(carpeta, "frontend"));
            foreach (string f in new[] { "comun.php", "estado.php", "frontend/lanzador.php" })
                File.Copy(Path.Combine(origen, f), Path.Combine(carpeta, f));
            Datos(datos);
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            if (arrancar) Arrancar();
        }

        public string Url { get { return "http://127.0.0.1:" + puerto; } }

        /// <summary>Cambia datos.json; las comillas simples se vuelven dobles.</summary>
        public void Datos(string json) { File.WriteAllText(Path.Combine(carpeta, "datos.json"), json.Replace('\'', '"')); }

        public void OlvidarTokens() { File.Delete(Path.Combine(carpeta, "tokens.json")); }

        public void Arrancar()
        {
            var inicio = new ProcessStartInfo("php", "-S 127.0.0.1:" + puerto + " -t " + carpeta)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            php = Process.Start(inicio);
            php.OutputDataReceived += delegate { };
            php.ErrorDataReceived += delegate { };
            php.BeginOutputReadLine();
            php.BeginErrorReadLine();
            Corrida.Esperar(delegate
            {
                try { using (new TcpClient("127.0.0.1", puerto)) return true; }
                catch (SocketException) { return false; }
            });
        }

        public void Dispose()
        {
            if (php != null) php.Kill();
            Directory.Delete(carpeta, true);
        }
    }

    /// <summary>
    /// Un agente como lo arranca Programa, con Application.Run. Todos corren en un mismo hilo de
    /// interfaz: Mono lleva los await de WinForms al primer hilo que la usó.
    /// </summary>
    internal sealed class Corrida : IDisposable
    {
        private static readonly BlockingCollection<Action> pendientes = new BlockingCollection<Action>();
        public Agente Agente;
        private SynchronizationContext interfaz;
        private readonly ManualResetEventSlim terminado = new ManualResetEventSlim();
        private readonly long inicioBitacora;

        static Corrida()
        {
            Thread hilo = new Thread(delegate () { foreach (Action a in pendientes.GetConsumingEnumerable()) a(); });
            hilo.IsBackground = true;
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
        }

        public Corrida(string servidor, string clave = "CLAVE", bool mostrar = false, string token = null)
        {
            if (token == null) Almacen.BorrarToken(); else Almacen.GuardarToken(token);
            Config.Servidor = servidor;
            Config.Clave = clave;
            inicioBitacora = File.Exists(Registro.Ruta) ? new FileInfo(Registro.Ruta).Length : 0;
            var listo = new ManualResetEventSlim();
            pendientes.Add(delegate
            {
                Agente = new Agente(mostrar);
                interfaz = SynchronizationContext.Current;
                listo.Set();
                Application.Run(Agente);
                terminado.Set();
            });
            listo.Wait();
        }

        public Ventana Ventana { get { return Campo<Ventana>(Agente, "ventana"); } }

        /// <summary>Lo escrito en la bitácora desde que arrancó este agente.</summary>
        public string Bitacora
        {
            get
            {
                using (var f = new FileStream(Registro.Ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    f.Position = inicioBitacora;
                    return new StreamReader(f).ReadToEnd();
                }
            }
        }

        /// <summary>Corre f en el hilo de la interfaz del agente.</summary>
        public T En<T>(Func<T> f)
        {
            T r = default(T);
            interfaz.Send(delegate { r = f(); }, null);
            return r;
        }

        public static T Campo<T>(object o, string nombre)
        {
            return (T)o.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static void Esperar(Func<bool> condicion, int segundos = 20)
        {
            DateTime limite = DateTime.Now.AddSeconds(segundos);
            while (!condicion() && DateTime.Now < limite) Thread.Sleep(100);
            Assert.True(condicion(), "No se cumplió a tiempo");
        }

        /// <summary>
        /// Pide /salir como otro arranque de Programa. Los agentes ya cerrados de pruebas anteriores
        /// siguen esperando el mismo evento y pueden tomarse un aviso: se repite hasta que este termine.
        /// </summary>
        public bool Salir()
        {
            for (int i = 0; i < 300 && !terminado.IsSet; i++)
            {
                Programa.Main(new[] { "/salir" });
                terminado.Wait(100);
            }
            EventWaitHandle.OpenExisting("Local\\ConteoExpress.Salir").Reset();
            return terminado.IsSet;
        }

        public void Dispose() { Salir(); }
    }
}
