// Host runner standing in for PEAK with BepInEx 5: loads the TorteTro plugin on a GameObject in a scene with a local
// character, as BepInEx's chainloader does, and runs Unity's player loop in real time until `quit` or the end of input.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using TMPro;
using UnityEngine;

public class Anfitrion
{
    readonly Stopwatch reloj = Stopwatch.StartNew();
    public readonly Escena Mundo;
    public readonly TorteTro Plugin;
    // Segundos que se suman al reloj real (las pruebas saltan asi las esperas largas).
    public float Adelanto;

    public Anfitrion(string raiz)
    {
        Paths.BepInExRootPath = raiz;
        // Como BepInEx: el registro LogOutput.log empieza de nuevo en cada arranque.
        File.Delete(Path.Combine(raiz, "LogOutput.log"));
        Time.unscaledTime = 0f;
        Mundo = new Escena();
        Plugin = new GameObject("BepInEx_Manager").AddComponent<TorteTro>();
    }

    // Un cuadro del bucle de Unity.
    public void Cuadro()
    {
        Time.unscaledTime = (float)reloj.Elapsed.TotalSeconds + Adelanto;
        Enviar("Update");
        Coroutine.PasarTodas();
        Enviar("LateUpdate");
        GUI.Dibujado.Clear();
        Event.current = new Event { type = EventType.Repaint };
        Enviar("OnGUI");
        Event.current = null;
        UnityEngine.Object.DestruirPendientes();
    }

    static void Enviar(string mensaje)
    {
        foreach (GameObject go in GameObject.Escena.ToArray())
            if (go.activeInHierarchy)
                foreach (Component c in go.componentes.ToArray())
                    if (c is MonoBehaviour mb && mb.enabled && mb.despierto) UnityEngine.Object.Mensaje(mb, mensaje);
    }

    // Al salir se destruye primero el plugin (OnDestroy) y luego el resto de la escena.
    public void Cerrar()
    {
        UnityEngine.Object.Destroy(Plugin.gameObject);
        UnityEngine.Object.DestruirPendientes();
        foreach (GameObject go in GameObject.Escena.ToArray()) UnityEngine.Object.Destroy(go);
        UnityEngine.Object.DestruirPendientes();
        Coroutine.Activas.Clear();
    }

    static void Main()
    {
        ManualLogSource.Oyentes = Console.WriteLine;
        TMP_Text.Mostrado = (t, s) => Console.WriteLine("[pantalla " + t.name + "] " + s);
        var anfitrion = new Anfitrion(AppDomain.CurrentDomain.BaseDirectory);
        Console.WriteLine("PEAK (stand-in) en marcha. Ordenes: " + Path.Combine(Paths.BepInExRootPath, "foxy", "foxy_entrada.txt") + "; 'quit' para salir.");
        bool fin = false;
        new Thread(() =>
        {
            string linea;
            while ((linea = Console.ReadLine()) != null && linea.Trim() != "quit") { }
            Volatile.Write(ref fin, true);
        }) { IsBackground = true }.Start();
        while (!Volatile.Read(ref fin))
        {
            anfitrion.Cuadro();
            Thread.Sleep(16);
        }
        anfitrion.Cerrar();
    }
}
