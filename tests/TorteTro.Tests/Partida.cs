using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Una partida en el runner de PEAK con el plugin cargado, en una carpeta de BepInEx propia.
sealed class Partida : IDisposable
{
    public readonly string Raiz = Path.Combine(Path.GetTempPath(), "tortetro-" + Guid.NewGuid().ToString("N"));
    public readonly Anfitrion Juego;
    int id;

    // antes: lo que ya hay en foxy/ al arrancar.
    public Partida(Action<string> antes = null)
    {
        Directory.CreateDirectory(Foxy(""));
        antes?.Invoke(Foxy(""));
        Juego = new Anfitrion(Raiz);
        id = Salida;
        Pasar(0f);
    }

    public Escena Mundo => Juego.Mundo;
    public Character Pj => Juego.Mundo.Personaje;
    public string Foxy(string archivo) => Path.Combine(Raiz, "foxy", archivo);
    public string Leer(string archivo) => File.Exists(Foxy(archivo)) ? File.ReadAllText(Foxy(archivo)) : "";
    public int Salida => int.TryParse(Leer("foxy_salida.txt"), out int v) ? v : 0;
    public string Vivo => Leer("foxy_vivo.txt");

    // Cuadros de Unity con el reloj adelantado: seg en total, a pasos de como mucho 0.11 s.
    public void Pasar(float seg)
    {
        do
        {
            float paso = Math.Min(seg, 0.11f);
            Juego.Adelanto += paso;
            seg -= paso;
            Juego.Cuadro();
        } while (seg > 0f);
    }

    public void Escribir(string lineas) => File.AppendAllText(Foxy("foxy_entrada.txt"), lineas);

    // Manda una orden (dato y nombre opcionales) y devuelve su resultado en foxy_log.txt:
    // lo que va tras "->", o "NO SE HIZO ..." si fallo.
    public string Orden(string accion, string dato = "", string nombre = "Ana")
    {
        Escribir(++id + "|" + accion + "|" + dato + "|" + nombre + "|#\n");
        for (int i = 0; i < 5 && Salida < id; i++) Pasar(0.11f);
        string linea = Leer("foxy_log.txt").Split(new[] { "\r\n" }, StringSplitOptions.None)
            .Last(l => l.Length > 9 && l.Substring(9).StartsWith(id + " ", StringComparison.Ordinal)).Substring(9 + (id + " ").Length);
        int flecha = linea.IndexOf(" -> ", StringComparison.Ordinal);
        return flecha >= 0 ? linea.Substring(flecha + 4) : linea;
    }

    public static GameObject Buscar(string nombre) => GameObject.Escena.LastOrDefault(g => g.name == nombre);

    public void Dispose()
    {
        Juego.Cerrar();
        try { Directory.Delete(Raiz, true); } catch { }
    }
}
