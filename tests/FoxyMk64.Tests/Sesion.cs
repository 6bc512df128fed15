using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

// Una sesion de FoxyMk64 como la corre el usuario: el juego (stand-in Spaghettify) corriendo y el
// Main de foxy-mk64.exe sobre una carpeta temporal. La revision del ejecutable del juego sigue en pie:
// las pruebas empiezan detras de ella, anotando la ruta del stand-in como admitida en el cache de
// ExeAdmitido (rutaRevisada/rutaBuena). La memoria del juego se lee y se escribe por /proc/<pid>/mem.
public class Sesion : IDisposable {
    public static readonly string Dir = Path.GetDirectoryName(typeof(Sesion).Assembly.Location);
    public static readonly string Juego = Path.GetFullPath(Path.Combine(Dir, "../../../../../stubs/Spaghettify/bin/Spaghettify"));
    public static readonly Type Foxy = Assembly.Load("foxy-mk64").GetType("FoxyMk64");
    public const long PILOTOS = 0x11110D60, HUD = 0x1111C3E0, VENTANA = 0x1111D4C0 + 5 * 264;
    public readonly string Carpeta = Path.Combine(Path.GetTempPath(), "foxy-mk64-" + Guid.NewGuid().ToString("N"));
    public Process Proceso;
    public long B;
    byte[] foto;
    int numero = 0;
    readonly Thread hilo;

    public Sesion() {
        // FoxyMk64 toma el primer Spaghettify que halla: si otra corrida de estas pruebas tiene el suyo, se espera.
        Hasta(() => Process.GetProcessesByName("Spaghettify").Length == 0, 90);
        Arrancar();
        Campo("rutaRevisada").SetValue(null, Proceso.MainModule.FileName);
        Campo("rutaBuena").SetValue(null, true);
        hilo = new Thread(() => Foxy.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { Carpeta } })) { IsBackground = true };
        hilo.Start();
        try {
            Esperar("Conectado al juego (pid " + Proceso.Id + ","); // otro Spaghettify corriendo lo impediria
            Esperar("Estado: carrera");
        } catch { Dispose(); throw; }
    }
    public string Vivo { get { return Archivo(Path.Combine(Carpeta, "foxy_vivo.txt")); } }
    public static FieldInfo Campo(string nombre) { return Foxy.GetField(nombre, BindingFlags.NonPublic | BindingFlags.Static); }

    // Arranca el stand-in del juego y guarda su memoria de carrera para volver a ella antes de cada prueba.
    public void Arrancar() {
        Proceso = Process.Start(new ProcessStartInfo(Juego) { UseShellExecute = false, RedirectStandardOutput = true });
        Proceso.StandardOutput.ReadLine();
        B = Proceso.MainModule.BaseAddress.ToInt64();
        foto = Leer(B + PILOTOS, 0x31400);
    }
    public void Restaurar() { Escribir(B + PILOTOS, foto); W32(0x10B61310, 3); }
    public void Cerrar() { Proceso.Kill(); Proceso.WaitForExit(); }

    public byte[] Leer(long dir, int n) {
        byte[] b = new byte[n];
        using (FileStream f = new FileStream("/proc/" + Proceso.Id + "/mem", FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1)) {
            f.Seek(dir, SeekOrigin.Begin);
            for (int r = 0; r < n; ) r += f.Read(b, r, n - r);
        }
        return b;
    }
    public void Escribir(long dir, byte[] b) {
        using (FileStream f = new FileStream("/proc/" + Proceso.Id + "/mem", FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1)) {
            f.Seek(dir, SeekOrigin.Begin);
            f.Write(b, 0, b.Length);
        }
    }
    public int I32(long d) { return BitConverter.ToInt32(Leer(B + d, 4), 0); }
    public short I16(long d) { return BitConverter.ToInt16(Leer(B + d, 2), 0); }
    public byte U8(long d) { return Leer(B + d, 1)[0]; }
    public float F32(long d) { return BitConverter.ToSingle(Leer(B + d, 4), 0); }
    public void W32(long d, int v) { Escribir(B + d, BitConverter.GetBytes(v)); }
    public void W16(long d, short v) { Escribir(B + d, BitConverter.GetBytes(v)); }
    public static long Piloto(int i) { return PILOTOS + i * 0xDE8L; }
    public int Disparos(int i) { return I32(Piloto(i) + 0xC); }

    // Agrega las ordenes a foxy_entrada.txt de una sola vez; devuelve el numero de la primera.
    public int Enviar(params string[] ordenes) {
        StringBuilder t = new StringBuilder();
        foreach (string o in ordenes) { string[] p = o.Split(new[] { ' ' }, 2); t.Append(++numero + "|" + p[0] + "|" + (p.Length > 1 ? p[1] : "") + "|t|#\n"); }
        File.AppendAllText(Path.Combine(Carpeta, "foxy_entrada.txt"), t.ToString());
        return numero - ordenes.Length + 1;
    }
    // Envia una orden y devuelve lo que anoto el registro: "OK: resultado", "ERROR: mensaje", ...
    public string Hacer(string orden) {
        string quien = Enviar(orden) + " " + orden + " (t): ";
        string l = Esperar(quien);
        return l.Substring(0, l.IndexOf(quien) - 1) + ": " + l.Substring(l.IndexOf(quien) + quien.Length);
    }

    public static string Archivo(string ruta) {
        try {
            using (FileStream s = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader r = new StreamReader(s)) return r.ReadToEnd();
        } catch (IOException) { return null; }
    }
    // Espera la primera linea del registro (sin la fecha) que contiene el texto.
    public string Esperar(string texto, double seg = 3, string carpeta = null) {
        DateTime fin = DateTime.UtcNow.AddSeconds(seg);
        string log = "";
        do {
            log = Archivo(Path.Combine(carpeta ?? Carpeta, "FoxyMK64.log")) ?? "";
            foreach (string l in log.Split('\n'))
                if (l.Contains(texto)) return l.Substring(20).TrimEnd('\r');
            Thread.Sleep(30);
        } while (DateTime.UtcNow < fin);
        Assert.Fail("no llego al registro: " + texto + "\n" + log);
        return null;
    }
    public static void Hasta(Func<bool> cond, double seg = 3) {
        DateTime fin = DateTime.UtcNow.AddSeconds(seg);
        while (!cond()) { Assert.True(DateTime.UtcNow < fin, "no se cumplio a tiempo"); Thread.Sleep(20); }
    }

    // foxy-mk64.exe en otro proceso, como lo arranca el usuario (revision del juego sin tocar).
    public static Process Aparte(params string[] args) {
        return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "foxy-mk64.exe") + "\" " + string.Join(" ", args)) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true });
    }

    public void Dispose() {
        Campo("salir").SetValue(null, true);
        hilo.Join();
        Cerrar();
        Directory.Delete(Carpeta, true);
    }
}
