using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FoxyRDR2;
using RDR2;

namespace FoxyRDR2.Tests
{
    // Una partida nueva del stand-in con el Mod real, como lo crea el anfitrion: su carpeta es
    // scripts/foxy bajo la de las pruebas. Las ordenes se escriben en foxy_entrada.txt y los ticks
    // van en tiempo real.
    sealed class Partida
    {
        public static readonly string Dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scripts", "foxy");
        public readonly Mod Mod;
        public readonly int UltimoDelMundo;   // lo creado despues es de Foxy
        int id;

        public Partida(string entrada = null, string salida = null)
        {
            Host.Reset();
            UltimoDelMundo = Host.Entities.Max(e => e.Handle);
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
            Directory.CreateDirectory(Dir);
            if (entrada != null) File.WriteAllText(Archivo("foxy_entrada.txt"), entrada);
            if (salida != null) File.WriteAllText(Archivo("foxy_salida.txt"), salida);
            Mod = new Mod();
        }

        static string Archivo(string n) => Path.Combine(Dir, n);
        static string Leer(string n) => File.Exists(Archivo(n)) ? File.ReadAllText(Archivo(n)) : "";
        public string Salida => Leer("foxy_salida.txt");
        public string Vivo => Leer("foxy_vivo.txt");
        public string Log => Leer("FoxyRDR2.log");

        public Entity[] Creados => Host.Entities.Where(e => e.Handle > UltimoDelMundo).ToArray();
        public static Ped[] Peatones => Host.Entities.OfType<Ped>().Where(p => p != Host.Player).ToArray();
        public static int Veces(string llamada) => Host.Calls.Count(c => c.StartsWith(llamada, StringComparison.Ordinal));

        public void Tick() { Host.Drawn.Clear(); Mod.RaiseTick(); }

        public void Esperar(int ms)
        {
            Stopwatch t = Stopwatch.StartNew();
            do { Tick(); Thread.Sleep(15); } while (t.ElapsedMilliseconds < ms);
        }

        public void Escribir(params string[] lineas)
            => File.AppendAllText(Archivo("foxy_entrada.txt"), string.Join("\n", lineas) + "\n");

        // Manda cada orden ("accion|dato") con un id nuevo, espera a que se hagan y da lo que el log
        // dice de cada una: el resultado, o "NO SE HIZO: motivo".
        public string[] Ordenes(params string[] ordenes)
        {
            int primero = id + 1;
            Escribir(ordenes.Select(o => ++id + "|" + o + "|Ana|#").ToArray());
            Stopwatch t = Stopwatch.StartNew();
            while (Salida != id.ToString() && t.ElapsedMilliseconds < 3000) Esperar(20);
            string[] log = Log.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            return Enumerable.Range(primero, ordenes.Length).Select(i =>
            {
                string l = log.LastOrDefault(x => x.Substring(9).StartsWith(i + " ", StringComparison.Ordinal));
                if (l == null) return null;
                int r = l.IndexOf(" -> ", StringComparison.Ordinal);
                if (r >= 0) return l.Substring(r + 4);
                int n = l.IndexOf(" NO SE HIZO ", StringComparison.Ordinal);
                return "NO SE HIZO: " + l.Substring(l.IndexOf(": ", n, StringComparison.Ordinal) + 2);
            }).ToArray();
        }

        public string Orden(string orden) => Ordenes(orden)[0];
    }
}
