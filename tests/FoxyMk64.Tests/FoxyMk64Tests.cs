using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Cada prueba manda ordenes a la sesion de FoxyMk64 y mira el registro, los archivos y la memoria del
// stand-in del juego. Las pruebas hacen la parte del juego escribiendo su memoria (liberar el
// casillero, aplastar, borrar un disparo, pasar al menu). La memoria de carrera vuelve antes de cada una.
public class FoxyMk64Tests : IClassFixture<Sesion> {
    readonly Sesion s;
    static readonly long P0 = Sesion.Piloto(0), W = Sesion.VENTANA;
    /// <summary>
    /// xUnit builds this class anew for each test while the Sesion fixture stays shared, which is
    /// why Restaurar is called from the constructor.
    /// </summary>
    public FoxyMk64Tests(Sesion s) { this.s = s; s.Restaurar(); }

    [Fact]
    public void LosObjetosSalenDeLaFilaDeAUnoPorTurnoYConEspacio() {
        s.W16(W + 0xCA, 1); // casillero ocupado: la ruleta esta girando
        // Enviar returns the number of the first command; the rest follow as n+1, n+2 and so on,
        // in the order given.
        int n = s.Enviar("objeto rojo", "objeto rojo extra", "objeto azul", "objeto dragon");
        // The first objeto rojo is queued too, so rojo extra reports 2 in the queue and azul 3,
        // while the unknown dragon fails at once and never joins the queue.
        Assert.Equal("EN FILA " + (n + 1) + " objeto rojo extra (t): 2 objeto(s) en la fila", s.Esperar((n + 1) + " objeto rojo extra"));
        s.Esperar((n + 2) + " objeto azul (t): 3 objeto(s) en la fila");
        Assert.Equal("ERROR " + (n + 3) + " objeto dragon (t): objeto desconocido: dragon", s.Esperar((n + 3) + " objeto dragon"));
        Assert.Equal(0, s.U8(Sesion.HUD + 0x76));

        // Each release of the slot lets exactly one queued object out.
        s.W16(W + 0xCA, 0); // el juego libera el casillero
        s.Esperar("OK " + n + " objeto rojo (t): objeto 5 (de la fila; quedan 2)");
        Assert.Equal(5, s.U8(Sesion.HUD + 0x76));
        // The slot reads 1 again after an object goes out, so the next object only leaves when the
        // test frees the slot again.
        Assert.Equal(1, s.I16(W + 0xCA));
        // The slot is freed at once, so the elapsed time can only come from the program's own
        // spacing of at least 450 ms between objects.
        Stopwatch reloj = Stopwatch.StartNew();
        s.W16(W + 0xCA, 0);
        s.Esperar("OK " + (n + 2) + " objeto azul (t): objeto 7 (de la fila; quedan 1)"); // la clave que no salio va antes
        Assert.True(reloj.ElapsedMilliseconds >= 450, "sin espacio entre objetos: " + reloj.ElapsedMilliseconds + " ms");
        Assert.Equal(7, s.U8(Sesion.HUD + 0x76));
        // rojo extra, queued second, leaves last, and quedan 0 means the queue is now empty.
        s.W16(W + 0xCA, 0);
        s.Esperar("OK " + (n + 1) + " objeto rojo extra (t): objeto 5 (de la fila; quedan 0)");
    }

    [Fact]
    public void LaFilaLlenaDescartaYSeVaciaAlCerrarseElJuego() {
        s.W16(W + 0xCA, 1);
        string[] verdes = new string[41];
        for (int i = 0; i < 41; i++) verdes[i] = "objeto verde";
        int n = s.Enviar(verdes);
        s.Esperar((n + 39) + " objeto verde (t): 40 objeto(s) en la fila");
        Assert.Equal("DESCARTADA " + (n + 40) + " objeto verde (t): la fila de objetos esta llena (40)", s.Esperar((n + 40) + " objeto verde"));

        s.Cerrar();
        // Closing the game empties the queue and reports the 40 lost objects starting from command
        // n.
        Assert.StartsWith("Fila de objetos vaciada (", s.Esperar("): se pierden 40 (ordenes " + n + ", "));
        Sesion.Hasta(() => s.Vivo == "0.1.3|cerrado");
        // Once the heartbeat says cerrado, a new command is dropped instead of queued; Arrancar
        // then brings the game back so that the later tests find a race.
        Assert.StartsWith("DESCARTADA", s.Hacer("trompo"));
        s.Arrancar();
        s.Esperar("Conectado al juego (pid " + s.Proceso.Id + ",", 4);
        Sesion.Hasta(() => s.Vivo == "0.1.3|carrera");
    }

    [Fact]
    public void QuitarObjetoVaciaElCasilleroOCortaLaRuleta() {
        s.W16(W + 0xC8, 5);
        Assert.Equal("OK: tenia el objeto 5", s.Hacer("quitarobjeto"));
        Assert.Equal(0, s.I16(W + 0xC8));
        s.W16(W + 0xCA, 3); s.W32(W + 0x54, 0x2001); s.Escribir(s.B + W + 0xEF, new byte[] { 1 });
        Assert.Equal("OK: ruleta cortada", s.Hacer("quitarobjeto"));
        Assert.Equal(9, s.I16(W + 0xCA));
        Assert.Equal(1, s.I32(W + 0x54));
        Assert.Equal(0, s.U8(W + 0xEF));
        Assert.Equal("OK: no tenia objeto", s.Hacer("quitarobjeto"));
    }

    [Fact]
    public void AplastarSeConfirmaYSeAguanta() {
        Assert.Equal("OK: disparo 0x100 (se confirma aparte en el registro)", s.Hacer("aplastar"));
        Assert.Equal(0x100, s.Disparos(0));
        s.W32(P0 + 0xBC, 0x4000000); s.W16(P0 + 0x46, 0x80); // el juego lo aplasta
        string l = s.Esperar("Aplastado de verdad el piloto 0");
        Stopwatch reloj = Stopwatch.StartNew();
        Assert.EndsWith(" aplastar (t)]", l);
        // After the confirmation the bit stays set for at least 2500 ms before it is cleared.
        Assert.Equal(0x100, s.Disparos(0));
        Sesion.Hasta(() => s.Disparos(0) == 0, 4);
        Assert.True(reloj.ElapsedMilliseconds >= 2500, "se solto a los " + reloj.ElapsedMilliseconds + " ms");
    }

    [Fact]
    public void AplastarQueNoSaleSeReintentaYSeAnotaAlVencer() {
        s.W32(P0 + 0xBC, 0x200); // con estrella: el juego borra el disparo
        string orden = s.Enviar("aplastar") + " aplastar (t)";
        s.Esperar("OK " + orden);
        s.W32(P0 + 0xC, 0);
        Sesion.Hasta(() => s.Disparos(0) == 0x100);
        s.Esperar("NO SALIO aplastar en el piloto 0 [" + orden + "]: el juego lo borro 1 veces en 15 s (con estrella)", 17);
        Assert.Equal(0, s.Disparos(0));
    }

    [Fact]
    public void LasPalabrasDeDisparoPonenSuBitEnElPiloto1() {
        // Waiting for fantasma, the last of the eight commands, means all of them are done before
        // trompo's reply is checked.
        int n = s.Enviar("trompo", "derrape", "voltereta", "golpe", "volar", "encoger", "turbo", "fantasma");
        s.Esperar((n + 7) + " fantasma (t): disparo 0x800");
        Assert.Equal("OK " + n + " trompo (t): disparo 0x1", s.Esperar(n + " trompo (t)"));
        // Each word sets a single bit, and the expected OR shows that the bits add up instead of
        // replacing one another.
        Assert.Equal(0x1 | 0x200000 | 0x2 | 0x4 | 0x400000 | 0x4000 | 0x200 | 0x800, s.Disparos(0));
        Assert.Equal(0, s.Disparos(1));
    }

    [Fact]
    public void EstrellaYSuperturboSeRepitenMientrasDuran() {
        Assert.Equal("OK: estrella 1 s", s.Hacer("estrella 1"));
        Assert.Equal("OK: turbo seguido 1 s", s.Hacer("superturbo 1"));
        DateTime fin = DateTime.UtcNow.AddSeconds(1);
        s.W32(P0 + 0xC, 0); // el juego los consume
        Sesion.Hasta(() => s.Disparos(0) == 0x2200);
        // While the field at 0xBC shows both effects running, nothing is sent again; once the
        // second has passed, clearing that field brings nothing back either.
        s.W32(P0 + 0xBC, 0x2200); s.W32(P0 + 0xC, 0); // estrella y turbo en marcha: no se repiten
        Thread.Sleep(fin - DateTime.UtcNow + TimeSpan.FromMilliseconds(200));
        Assert.Equal(0, s.Disparos(0));
        s.W32(P0 + 0xBC, 0); // terminaron, pero ya vencio el tiempo: no vuelven
        Thread.Sleep(300);
        Assert.Equal(0, s.Disparos(0));
    }

    [Fact]
    public void RapidoYLentoCambianLaVelocidadMaximaYLaDevuelven() {
        string efectos = Path.Combine(s.Carpeta, "foxy_efectos.txt");
        Assert.Equal("OK: velocidad maxima x1.5 1 s", s.Hacer("rapido 1"));
        Assert.Equal(150f, s.F32(P0 + 0x214));
        // The effects file holds one line with the process id, 0, the original speed and the
        // current one; it is deleted once the speed is restored.
        Assert.Equal(s.Proceso.Id + "|0|100|150\n", Sesion.Archivo(efectos));
        Assert.Equal("OK: velocidad maxima x0.5 1 s", s.Hacer("lento 1"));
        Assert.Equal(50f, s.F32(P0 + 0x214));
        Assert.Equal(s.Proceso.Id + "|0|100|50\n", Sesion.Archivo(efectos));
        s.Esperar("Velocidad del piloto 0 de vuelta a 100");
        Assert.Equal(100f, s.F32(P0 + 0x214));
        Assert.False(File.Exists(efectos));
    }

    [Fact]
    public void FrenazoDejaAlPiloto1Quieto() {
        Assert.Equal("OK: velocidad a cero", s.Hacer("frenazo"));
        Assert.Equal(new byte[12], s.Leer(s.B + P0 + 0x34, 12));
        Assert.Equal(0f, s.F32(P0 + 0x8C));
        Assert.Equal(0f, s.F32(P0 + 0x9C));
    }

    [Fact]
    public void RivalesTocaASoloLosRivalesQueCorren() {
        Assert.Equal("OK: 7 rivales rapidos 1 s", s.Hacer("rivales rapidos 1"));
        for (int i = 1; i < 8; i++) Assert.Equal((100f + i) * 1.4f, s.F32(Sesion.Piloto(i) + 0x214));
        Assert.Equal(100f, s.F32(P0 + 0x214));
        s.Esperar("Velocidad del piloto 1 de vuelta a 101");
        Sesion.Hasta(() => s.F32(Sesion.Piloto(7) + 0x214) == 107f);

        // Writing 0x8100 there makes rival 7 a bomb, so golpe reaches only six rivals and sets 0x4
        // on drivers 1 to 6.
        s.W16(Sesion.Piloto(7), unchecked((short)0x8100)); // el 7 es una bomba
        Assert.Equal("OK: 6 rivales, disparo 0x4", s.Hacer("rivales golpe"));
        for (int i = 0; i < 8; i++) Assert.Equal(i == 0 || i == 7 ? 0 : 4, s.Disparos(i));
        Assert.Equal("ERROR: efecto desconocido para los rivales: nada", s.Hacer("rivales nada"));
    }

    [Fact]
    public void TodosDisparaEnCadaPiloto() {
        Assert.Equal("OK: 8 pilotos, disparo 0x2", s.Hacer("todos voltereta"));
        for (int i = 0; i < 8; i++) Assert.Equal(2, s.Disparos(i));
    }

    [Fact]
    public void LiderDaVueltaAlPrimero() {
        Assert.Equal("OK: lider = piloto 1", s.Hacer("lider"));
        Assert.Equal(2, s.Disparos(1));
        Assert.Equal(0, s.Disparos(0));
    }

    [Fact]
    public void PuestoPoneAlPiloto1DelanteDelPrimeroODetrasDelUltimo() {
        // el 1 va primero por el camino 1 (380 puntos) en el punto 200; el 7 va ultimo en el 130
        Assert.Equal("OK: delante del piloto 1 (iba en el puesto 4 de 8; vuelta 1 -> 1, punto 212 de 380, el rival en el 200)", s.Hacer("puesto primero"));
        Assert.Equal(new[] { 232f, 25f, -212f }, new[] { s.F32(P0 + 0x14), s.F32(P0 + 0x18), s.F32(P0 + 0x1C) });
        Assert.Equal(-212f, s.F32(0x111414E0));
        Assert.Equal(1, s.I16(0x11141FE0));
        Assert.Equal(212, s.I16(0x11142040));
        Assert.Equal(212, s.I16(P0 + 0x220));
        Assert.Equal(1 + 212f / 380, s.F32(0x11141020));
        Assert.Equal(1 * 380 + 212, s.I32(0x11142000));

        Assert.Equal("OK: detras del piloto 7 (iba en el puesto 4 de 8; vuelta 1 -> 1, punto 122 de 380, el rival en el 130)", s.Hacer("puesto ultimo"));
        Assert.Equal(1 * 380 + 122, s.I32(0x11142000));

        // With the leader at 375, 375+12 = 387 passes 380 and wraps to point 7 of the next lap, so
        // the lap becomes 2 and the progress 2*380+7 = 767.
        s.W16(0x11142040 + 2, 375); // el primero cerca de la meta: se cae en su vuelta siguiente
        Assert.Equal("OK: delante del piloto 1 (iba en el puesto 4 de 8; vuelta 1 -> 2, punto 7 de 380, el rival en el 375) (pasada la meta)", s.Hacer("puesto primero"));
        Assert.Equal(2, s.I32(0x111411A0));
        Assert.Equal(2 * 380 + 7, s.I32(0x11142000));
    }

    [Fact]
    public void TeletransporteSaltaPuntosDePista() {
        // adelante 30 goes from point 170 to 200 of 400, and atras with no count goes to 145, 25
        // points back; the reply also gives the height the previous jump left.
        Assert.Equal("OK: del punto 170 al 200 de 400 (200, 20, -200; altura antes 17.0)", s.Hacer("teletransporte adelante 30"));
        Assert.Equal(new[] { 200f, 32f, -200f, 200f, 32f, -200f }, new[] { s.F32(P0 + 0x14), s.F32(P0 + 0x18), s.F32(P0 + 0x1C), s.F32(P0 + 0x20), s.F32(P0 + 0x24), s.F32(P0 + 0x28) });
        Assert.Equal(new byte[12], s.Leer(s.B + P0 + 0x34, 12));
        Assert.Equal("OK: del punto 170 al 145 de 400 (145, 14, -145; altura antes 32.0)", s.Hacer("teletransporte atras"));
        Assert.Equal("ERROR: teletransporte: atras o adelante", s.Hacer("teletransporte arriba"));
    }

    [Fact]
    public void AvisoNoTocaNadaYUnaOrdenDesconocidaEsError() {
        Assert.Equal("OK: sin letrero (el juego no los tiene)", s.Hacer("aviso hola a todos"));
        Assert.Equal("ERROR: accion desconocida: saltar", s.Hacer("saltar"));
        Assert.Equal(0, s.Disparos(0));
    }

    [Fact]
    public void EnElMenuLasOrdenesEsperanALaCarreraYElLatidoLoDice() {
        Assert.Equal("0.1.3|carrera", s.Vivo);
        s.W32(0x10B61310, 2); // la carrera termino: menu
        Sesion.Hasta(() => s.Vivo == "0.1.3|menu");
        Assert.Equal("EN ESPERA: sale al empezar la proxima carrera", s.Hacer("trompo"));
        Thread.Sleep(200);
        Assert.Equal(0, s.Disparos(0));
        s.W32(0x10B61310, 3);
        s.Esperar(" trompo (t): disparo 0x1");
        Assert.Equal(1, s.Disparos(0));
        Sesion.Hasta(() => s.Vivo == "0.1.3|carrera");
    }

    [Fact]
    public void SinArgumentosMuestraElUsoYSaleCon2() {
        Process p = Sesion.Aparte();
        Assert.Equal("FoxyMK64 0.1.3. Uso: foxy-mk64.exe <carpeta de ordenes> [--hijo]", p.StandardError.ReadToEnd().Trim());
        p.WaitForExit();
        Assert.Equal(2, p.ExitCode);
    }

    [Fact]
    public void ConLaRevisionDelJuegoElStandInEsIncompatibleYSeDescarta() {
        string dir = Path.Combine(s.Carpeta, "aparte");
        Process p = Sesion.Aparte(dir, "--hijo");
        s.Esperar("Juego no admitido: " + Sesion.Juego + " (el tamano no es el de SpaghettiKart 1.0.0)", 5, dir);
        Sesion.Hasta(() => Sesion.Archivo(Path.Combine(dir, "foxy_vivo.txt")) == "0.1.3|incompatible");
        File.WriteAllText(Path.Combine(dir, "foxy_entrada.txt"), "1|trompo||t|#\n");
        s.Esperar("DESCARTADA 1 trompo (t): no hay carrera en marcha (incompatible)", 3, dir);
        Assert.Equal(0, s.Disparos(0));
        p.StandardInput.Close(); // termino el programa que lo abrio
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        Assert.False(File.Exists(Path.Combine(dir, "foxy_vivo.txt")));
    }

    [Fact]
    public void LasOrdenesDeUnaSesionAnteriorSeSaltanAlArrancar() {
        string dir = Path.Combine(s.Carpeta, "anterior");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "foxy_salida.txt"), "5");
        File.WriteAllText(Path.Combine(dir, "foxy_entrada.txt"), "4|trompo||t|#\n6|trompo||t|#\n7|golpe||t|#\n8|trompo");
        Process p = Sesion.Aparte(dir, "--hijo");
        s.Esperar("Se saltan 2 orden(es) pendiente(s) de una sesion anterior (hasta la 7)", 5, dir);
        s.Esperar("FoxyMK64 0.1.3 abierto. Ultima orden hecha: 7", 3, dir);
        Assert.Equal("7", Sesion.Archivo(Path.Combine(dir, "foxy_salida.txt")));
        File.AppendAllText(Path.Combine(dir, "foxy_entrada.txt"), "||t|#\n"); // la 8 termina de escribirse: esa si se atiende
        s.Esperar("DESCARTADA 8 trompo (t)", 3, dir);
        p.StandardInput.Close();
        p.WaitForExit();
    }
}
