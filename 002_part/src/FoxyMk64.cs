using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

// FoxyMK64: da los objetos y los efectos de las ordenes de FoxyVision en Mario Kart 64,
// en el port SpaghettiKart 1.0.0 (no en la ROM de N64).
//
// Uso:  foxy-mk64.exe <carpeta de las ordenes> [--hijo]
//
// De la carpeta cuelgan foxy_entrada.txt (ordenes), foxy_salida.txt (la ultima hecha),
// FoxyMK64.log, foxy_efectos.txt y foxy_vivo.txt.
//
// Cada linea de foxy_entrada.txt:  numero|accion|dato|quien|#
//
// ORDENES:  aviso <mensaje>    objeto <nombre>    quitarobjeto
//    aplastar, trompo, derrape, voltereta, golpe, volar, encoger, turbo, fantasma,
//    estrella [segundos], superturbo [segundos], rapido [segundos], lento [segundos],
//    frenazo, rivales <efecto|rapidos|lentos> [segundos], todos <efecto>, lider,
//    puesto <primero|ultimo>, teletransporte <atras|adelante> [puntos]
//
//  - los objetos van a una fila (tope 40) y salen de a uno, cuando el casillero de objetos
//    esta libre.
//  - las ordenes que llegan en el menu esperan a la proxima carrera.
//  - la fila de objetos se pierde al cerrar FoxyMK64 o el juego.

static class FoxyMk64 {

    /// <summary>
    /// Reported in the usage line and as the first field of foxy_vivo.txt, written as
    /// "version|state".
    /// </summary>
    const string VERSION = "0.1.3";
    // El ejecutable de FoxyMK64 va atado a UNA version y UNA edicion de SpaghettiKart.
    const long   EXE_TAMANO = 12458496;
    /// <summary>
    /// Compared with the lowercase hex of the executable's SHA-256. ExeAdmitido only hashes once
    /// the file size already matches EXE_TAMANO.
    /// </summary>
    const string EXE_SHA256 = "0b4d70caeffd78d5acc1358b94547c4fc35acb7c1e64b310a907cb993281404b";

    // Direcciones relativas al inicio del modulo Spaghettify.exe en memoria.
    const long G_GAMESTATE   = 0xAD4698; // estado del juego (4 = en juego)
    /// <summary>
    /// Connecting is refused unless the 8-byte value stored here equals basa + G_PLAYERS. That
    /// check is the only test that the memory layout matches.
    /// </summary>
    const long G_PLAYERONE   = 0xAD4650; // puntero a los datos del piloto 1
    const long G_DEMO        = 0x10B61318; // demo: 0 = no es demo
    const long G_RACESTATE   = 0x10B61310; // estado de la carrera (3 = corriendo)
    /// <summary>
    /// Player i sits at basa + G_PLAYERS + i * 3560. For example, player 2 sits 7120 bytes past
    /// G_PLAYERS.
    /// </summary>
    const long G_PLAYERS     = 0x11110D60; // datos de los 8 pilotos, 3560 c/u
    const long G_HUD         = 0x1111C3E0; // HUD del piloto 1
    const long G_ITEMWIN     = 0x1111D480; // indice de la ventana de objeto del piloto 1
    const long G_OBJECTS     = 0x1111D4C0; // objetos (550 de 264)
    /// <summary>
    /// Entry r holds the player in place r, counting from 0. Entry 0 is the leader, which the
    /// "lider" command reads.
    /// </summary>
    const long G_PLAYER_BY_RANK = 0x11141200; // del 1ro al 8vo, 2 bytes c/u: quien es ese puesto
    /// <summary>
    /// Places count from 0, so 0 means first. Puesto shows the value plus 1.
    /// </summary>
    const long G_RANK_BY_PLAYER = 0x11141160; // del piloto 1 al 8: que puesto tiene, 4 bytes
    /// <summary>
    /// Values from -1 to 3 are accepted. Puesto treats 3 as finished and refuses to target that
    /// rival.
    /// </summary>
    const long G_LAPS        = 0x111411A0; // vuelta por piloto (3 = termino)
    const long G_COMPLETION  = 0x11141020; // avance total: vuelta + pct.
    const long G_LAP_PCT     = 0x11141060; // pct. de la vuelta
    const long G_TRAVERSED   = 0x11142000; // puntos de pista recorridos (vuelta x puntos + punto)
    const long G_PREV_Z      = 0x111414E0; // posicion Z anterior del piloto 1
    const long G_PATHCOUNT   = 0x11141FC0; // puntos por pista
    const long G_PATHINDEX   = 0x11141FE0; // pista por piloto
    const long G_NEAREST     = 0x11142040; // punto de pista mas cercano por piloto
    const long G_TRACKPATHS  = 0x11142140; // 4 punteros a los puntos de las pistas

    // Offsets dentro del Player
    const int PLAYER_SIZE   = 0xDE8; // 3560
    const int P_TYPE        = 0x000; // ushort: EXISTE(0x8000) | HUMANO(0x4000) | BOMBA(0x100)
    const int P_RANK        = 0x004; // posicion
    const int P_TRIGGERS    = 0x00C; // bits de los disparos
    const int P_POS         = 0x014; // posicion x,y,z (floats)
    const int P_ROT         = 0x02C; // rotacion del kart, 3 shorts
    const int P_OLDPOS      = 0x020; // posicion de antes
    const int P_VEL         = 0x034; // velocidad x,y,z
    const int P_SPEED       = 0x094;
    const int MAX_OBJETOS_EN_FILA = 40; // tope de la fila de objetos
    const int OBJETO_ESPACIO_MS = 600; // tiempo minimo entre objeto y objeto de la fila
    const int P_CURSPEED    = 0x09C;
    const int P_PROPULSION  = 0x08C;
    const int P_EFFECTS     = 0x0BC; // uint: ESTRELLA(0x200) TURBO(0x2000) APLASTADO(0x4000000)
    const int P_TOPSPEED    = 0x214; // velocidad maxima
    const int P_NEAREST     = 0x220;
    const int P_UNK046      = 0x046; // flags: 0x80 mientras esta aplastado
    const int P_LAKITU      = 0x0CA; // estado del rescate de Lakitu

    // Objetos (la ventana de objeto del piloto)
    const int OBJ_SIZE = 264, OBJ_COUNT = 550;
    const int O_STATUS = 0x54, O_FLAGS = 0x58, O_TYPE = 0xC8, O_STATE = 0xCA;
    const int O_TIMER_ON = 0xEF, O_CD = 0xF1, O_CF = 0xF3, O_D6 = 0xFA, O_D8 = 0xFC;
    // HUD
    const int HUD_SIZE = 0x84, H_FIN = 0x70, H_OVERRIDE = 0x76;

    const int T_EXISTS = 0x8000, T_HUMAN = 0x4000, T_BOMBA = 0x100;
    const int TR_PLATANO=1, TR_VOLTERETA=2, TR_GOLPE=4, TR_APLASTAR=0x100, TR_HONGO=0x200;
    const int TR_FANTASMA=0x800, TR_ESTRELLA=0x2000, TR_RAYO=0x4000;
    const int TR_TROMPO=0x200000, TR_VOLAR=0x400000;
    const uint EF_ESTRELLA=0x200, EF_TURBO=0x2000, EF_APLASTADO=0x4000000;
    const int APLASTAR_ESPERA_SEG=15, APLASTAR_DURA_SEG=3; // espera maxima a que se aplaste de verdad,
                                                           // y cuanto se aguanta aplastado
    const int PUESTO_DELANTE=12, PUESTO_DETRAS=8; // puntos de pista delante (+) o detras (-) del rival

    /// <summary>
    /// Key is the command word and value is the id written to the HUD override. Any word not listed
    /// here is rejected, both in Ejecutar and when queued.
    /// </summary>
    static readonly Dictionary<string, int> OBJETOS = new Dictionary<string, int> {
        { "azar", 0 }, { "platano", 1 }, { "racimo", 2 }, { "verde", 3 }, { "verdes3", 4 },
        { "rojo", 5 }, { "rojos3", 6 }, { "azul", 7 }, { "rayo", 8 }, { "cajafalsa", 9 },
        { "estrella", 10 }, { "fantasma", 11 }, { "hongo", 12 }, { "hongos2", 13 },
        { "hongos3", 14 }, { "hongodorado", 15 }
    };
    /// <summary>
    /// Several command words share one bit ("encoger" and "rayo"), and some words map to a
    /// differently named bit. The key is what gets matched, not the TR_ name.
    /// </summary>
    static readonly Dictionary<string, int> DISPAROS = new Dictionary<string, int> {
        { "trompo", TR_PLATANO }, { "derrape", TR_TROMPO }, { "voltereta", TR_VOLTERETA },
        { "golpe", TR_GOLPE }, { "volar", TR_VOLAR }, { "aplastar", TR_APLASTAR },
        { "encoger", TR_RAYO }, { "rayo", TR_RAYO }, { "turbo", TR_HONGO },
        { "estrella", TR_ESTRELLA }, { "fantasma", TR_FANTASMA }
    };

    [DllImport("kernel32.dll", SetLastError=true)] static extern IntPtr OpenProcess(uint acceso, bool heredar, int pid);
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool ReadProcessMemory(IntPtr h, IntPtr dir, byte[] buf, IntPtr n, out IntPtr leidos);
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool WriteProcessMemory(IntPtr h, IntPtr dir, byte[] buf, IntPtr n, out IntPtr escritos);
    [DllImport("kernel32.dll", SetLastError=true)] static extern bool CloseHandle(IntPtr h);

    static IntPtr juego = IntPtr.Zero;
    static int pidJuego = 0;
    static long basa = 0;
    static string estado = "cerrado"; // cerrado | menu | carrera | incompatible
    static string detalle = ""; // version | permiso | memoria | arranque
    static string carpeta;
    static readonly CultureInfo INV = CultureInfo.InvariantCulture;
    static volatile bool salir = false;

    // ---------- memoria ----------
    static byte[] Leer(long dir, int n) {
        // A short read counts as a failure: anything but exactly n bytes throws ErrorJuego.
        byte[] b = new byte[n]; IntPtr leidos;
        if (!ReadProcessMemory(juego, new IntPtr(dir), b, new IntPtr(n), out leidos) || leidos.ToInt64() != n)
            throw new ErrorJuego("no pude leer la memoria del juego");
        return b;
    }
    static void Escribir(long dir, byte[] b) {
        IntPtr escritos;
        // Same rule as Leer: a partial write throws, so callers never go on after half a value was
        // written.
        if (!WriteProcessMemory(juego, new IntPtr(dir), b, new IntPtr(b.Length), out escritos)
            || escritos.ToInt64() != b.Length)
            throw new ErrorJuego("no pude escribir en la memoria del juego");
    }
    static int  I32(long d) { return BitConverter.ToInt32 (Leer(d, 4), 0); }
    static uint U32(long d) { return BitConverter.ToUInt32(Leer(d, 4), 0); }
    static short  I16(long d) { return BitConverter.ToInt16 (Leer(d, 2), 0); }
    static ushort U16(long d) { return BitConverter.ToUInt16(Leer(d, 2), 0); }
    static byte   U8 (long d) { return Leer(d, 1)[0]; }
    static long   I64(long d) { return BitConverter.ToInt64(Leer(d, 8), 0); }
    static float  F32(long d) { return BitConverter.ToSingle(Leer(d, 4), 0); }
    static void W32(long d, int v)   { Escribir(d, BitConverter.GetBytes(v)); }
    static void W16(long d, short v) { Escribir(d, BitConverter.GetBytes(v)); }
    static void W8 (long d, byte v)  { Escribir(d, new byte[] { v }); }
    static void WF (long d, float v) { Escribir(d, BitConverter.GetBytes(v)); }

    /// <summary>
    /// The multiplication is done in long, so large offsets do not overflow int.
    /// </summary>
    static long Piloto(int i) { return basa + G_PLAYERS + i * (long)PLAYER_SIZE; }

    // ---------- archivos ----------
    static string LeerArchivo(string f) {
        // FileShare.ReadWrite | Delete lets the other program keep the file open, or replace it,
        // while this one reads. Any failure comes back as "", which every caller treats as
        // "nothing there".
        try {
            using (FileStream s = new FileStream(f, FileMode.Open, FileAccess.Read,
                   FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                return r.ReadToEnd();
        } catch { return ""; }
    }
    static void EscribirArchivo(string f, string texto) {
        // Up to 3 tries, 15 ms apart, only when the error is an IOException. Any other error, or a
        // third failure, is dropped without a log entry.
        for (int i = 0; i < 3; i++) {
            try { File.WriteAllText(f, texto, new UTF8Encoding(false)); }
            catch (IOException) { Thread.Sleep(15); continue; } // otro lo tiene abierto: se reintenta
            catch { }
            break;
        }
    }

    // ---------- registro ----------
    // Un registro con tamano fijo: pasado el tope se guarda aparte y se sigue en archivo nuevo.
    static readonly object candadoLog = new object();
    static void Log(string texto) {
        lock (candadoLog) {
        try {
            string ruta = Path.Combine(carpeta, "FoxyMK64.log");
            // Past 1,000,000 bytes the log is copied over FoxyMK64.log.1 and restarted. Only one
            // older file is ever kept.
            try { if (new FileInfo(ruta).Length > 1000000) { File.Copy(ruta, ruta + ".1", true); File.Delete(ruta); } } catch { }
            string linea = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", INV) + " " + texto + "\r\n";
            File.AppendAllText(ruta, linea, new UTF8Encoding(false));
        } catch { } // el registro nunca tira abajo al programa
        }
    }

    static string rutaRevisada = "";
    static bool rutaBuena = false;
    // El ejecutable se revisa una vez por ruta (hashear 12 MB es caro) y una
    // sola vez se avisa, no cada vez que reintenta la conexion.
    static bool ExeAdmitido(string ruta) {
        // A repeat call for the same path returns the cached result. This includes a rejection, so
        // the "not supported" line is logged only once per path.
        if (ruta == rutaRevisada) return rutaBuena;
        rutaRevisada = ruta; rutaBuena = false;
        try {
            // The cheap size check comes first, so a wrong executable is never hashed.
            if (new FileInfo(ruta).Length != EXE_TAMANO) {
                Log("Juego no admitido: " + ruta + " (el tamano no es el de SpaghettiKart 1.0.0)");
                return false;
            }
            using (FileStream f = new FileStream(ruta, FileMode.Open, FileAccess.Read,
                   FileShare.ReadWrite)) // Windows le deja el archivo abierto al juego: hay que poder abrirlo para leer
            using (SHA256 sha = SHA256.Create()) {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in sha.ComputeHash(f)) hex.Append(b.ToString("x2"));
                // On a read error, rutaRevisada is cleared in the catch below, so the next
                // connection attempt checks the file again instead of caching a false.
                rutaBuena = hex.ToString() == EXE_SHA256;
                if (!rutaBuena) Log("Juego no admitido: " + ruta + " (huella " + hex + ")");
            }
        } catch (Exception e) { Log("No pude revisar el ejecutable del juego: " + e.Message); rutaRevisada = ""; }
        return rutaBuena;
    }

    // ---------- conexion ----------
    static void Desconectar() {
        if (juego != IntPtr.Zero) CloseHandle(juego);
        juego = IntPtr.Zero; pidJuego = 0; basa = 0;
        efectos.Clear();
    }

    static void Conectar() {
        if (juego != IntPtr.Zero) {
            // GetProcessById throws if the pid no longer exists. That falls through to Desconectar
            // just like HasExited does.
            try { if (!Process.GetProcessById(pidJuego).HasExited) return; } catch { }
            Desconectar();
            Log("El juego se cerro.");
            VaciarFilaObjetos("el juego se cerro");
        }
        // Only the first process with this name is used, even if more are running.
        Process[] ps = Process.GetProcessesByName("Spaghettify");
        if (ps.Length == 0) { estado = "cerrado"; detalle = ""; VaciarFilaObjetos("el juego esta cerrado"); return; }
        try {
            // MainModule can throw while the process is still starting. The catch below turns that
            // into the "arranque" state and tries again on the next pass.
            Process p = ps[0];
            string ruta = p.MainModule.FileName;
            if (!ExeAdmitido(ruta)) { estado = "incompatible"; detalle = "version"; return; }
            long b = p.MainModule.BaseAddress.ToInt64();
            IntPtr h = OpenProcess(0x0008 | 0x0010 | 0x0020 | 0x1000, false, p.Id); // operacion, leer, escribir, consultar
            if (h == IntPtr.Zero) { estado = "incompatible"; detalle = "permiso"; return; }
            juego = h; pidJuego = p.Id; basa = b;
            // The handle has to be stored in juego before this read, because I64 reads through
            // juego.
            if (I64(basa + G_PLAYERONE) != basa + G_PLAYERS) {
                Log("Juego no admitido: la memoria no tiene la forma esperada.");
                Desconectar(); estado = "incompatible"; detalle = "memoria"; return;
            }
            Log("Conectado al juego (pid " + p.Id + ", base 0x" + b.ToString("x") + ").");
            // These run only after the layout check above has passed. They undo a flattened state
            // and changed top speeds left behind by an earlier run that stopped without cleaning
            // up.
            LimpiarRestos(); RestaurarVelocidades(); // arrastre de una corrida caida
        } catch (Exception e) {
            // The message is logged only on the first failure in a row. While the game is
            // starting, a retry every 2 s does not flood the log.
            if (detalle != "arranque") Log("Todavia no puedo conectar con el juego: " + e.Message);
            Desconectar(); estado = "cerrado"; detalle = "arranque";
        }
    }

    static void LeerEstado() {
        if (juego == IntPtr.Zero) return;
        try {
            // A race needs all four values, plus both the EXISTS and HUMAN bits (0xC000) on player
            // 0. Any read failure disconnects.
            bool carrera = I32(basa + G_GAMESTATE) == 4 && U16(basa + G_DEMO) == 0
                        && I32(basa + G_RACESTATE) == 3 && (U16(Piloto(0)) & 0xC000) == 0xC000;
            string nuevo = carrera ? "carrera" : "menu";
            if (nuevo != estado) {
                // Leaving a race drops every effect without writing values back.
                // GuardarVelocidades then deletes foxy_efectos.txt, since no speed effect is left.
                if (estado == "carrera") { efectos.Clear(); GuardarVelocidades(); }
                Log("Estado: " + nuevo + (nuevo == "menu" && filaObjetos.Count > 0
                    ? " (" + filaObjetos.Count + " objeto(s) en fila pasan a la proxima carrera)" : ""));
            }
            estado = nuevo; detalle = "";
        } catch (ErrorJuego) { Desconectar(); estado = "cerrado"; }
    }

    // ============================================================
    // Efectos
    // ============================================================
    class Efecto {
        public string tipo;     // velocidad | soltar | repetir | aplastar
        public int piloto;
        public float original;  // velocidad max. de antes
        public float puesto;    // la que se le puso al piloto
        public int disparo;     // bit para soltar / repetir
        public uint marca;      // bit a vigilar en P_EFFECTS (estrella, turbo)
        public DateTime hasta;
        // aplastar: primero se espera a que este de verdad aplastado, despues se aguanta
        public int fase;        // 0 esperando aplastarse, 1 aplastado y aguantado
        public bool libre;      // se vio suelto despues de la orden: recien ahi cuenta
        public int reintentos;  // veces que hubo que meterle el disparo de nuevo
        public string quien;    // de quien es la orden: ya no vive en ordenActual
    }
    static List<Efecto> efectos = new List<Efecto>();
    static string ordenActual = ""; // orden en curso (para situar los avisos del juego)

    // Se cambia la velocidad MAXIMA, no la velocidad: la velocidad la pisa el juego solo.
    static void Velocidad(int piloto, float factor, int seg) {
        long posTope = Piloto(piloto) + P_TOPSPEED;
        // Only one speed effect is kept per player. The original top speed is captured only when
        // it is created, so a second command never records an already changed value as the
        // original.
        Efecto e = efectos.Find(x => x.tipo == "velocidad" && x.piloto == piloto);
        if (e == null) {
            float original = F32(posTope);
            // The negated test also rejects NaN. A value outside (1, 5000) is taken as a sign of
            // an unexpected layout, and nothing is written.
            if (!(original > 1f && original < 5000f)) throw new ErrorJuego("la velocidad maxima del piloto no es la esperada (" + original.ToString(INV) + ")");
            e = new Efecto { tipo = "velocidad", piloto = piloto, original = original };
            efectos.Add(e);
        }
        // A new command restarts the timer rather than adding to it. "rapido 10" and then "rapido
        // 5" ends 5 s after the second one.
        e.hasta = DateTime.UtcNow.AddSeconds(seg);
        // The factor always applies to the original, never to the current value. "rapido" followed
        // by "lento" gives 0.5x, not 0.75x.
        e.puesto = e.original * factor;
        WF(posTope, e.puesto);
        GuardarVelocidades(); // por si FoxyMK64 se cae: la proxima vez el juego tiene que quedar como estaba
    }

    // ---------- velocidades: a prueba de caidas ----------
    // Cada velocidad maxima cambiada queda en foxy_efectos.txt: si FoxyMK64 se cae, al volver
    // a conectar con el mismo proceso se devuelve la que siga cambiada.

    static void GuardarVelocidades() {
        try {
            string ruta = Path.Combine(carpeta, "foxy_efectos.txt");
            StringBuilder txt = new StringBuilder();
            // One line per changed speed: pid|player|original|applied. The "R" format round-trips
            // the floats exactly.
            foreach (Efecto e in efectos) if (e.tipo == "velocidad")
                txt.Append(pidJuego + "|" + e.piloto + "|"
                    + e.original.ToString("R", INV) + "|" + e.puesto.ToString("R", INV) + '\n');
            if (txt.Length == 0) { if (File.Exists(ruta)) File.Delete(ruta); } // nada para devolver: sin archivo
            else EscribirArchivo(ruta, txt.ToString());
        } catch { }
    }
    static void RestaurarVelocidades() {
        string ruta = Path.Combine(carpeta, "foxy_efectos.txt");
        string txt = LeerArchivo(ruta);
        if (txt.Length == 0) return;
        foreach (string l in txt.Split('\n')) {
            string[] c = l.Trim().Split('|');
            int pid, ju; float orig, pone;
            // Lines from another pid are skipped, so a restarted game process is never touched.
            // Player numbers outside 0..7 are skipped as well.
            if (c.Length != 4 || !int.TryParse(c[0], out pid) || !int.TryParse(c[1], out ju)
                || !float.TryParse(c[2], System.Globalization.NumberStyles.Float, INV, out orig)
                || !float.TryParse(c[3], System.Globalization.NumberStyles.Float, INV, out pone)
                || pid != pidJuego || ju < 0 || ju > 7) continue;
            try {
                long posTope = Piloto(ju) + P_TOPSPEED;
                // The value is written back only while it still holds the applied value, within
                // 0.01.
                if (Math.Abs(F32(posTope) - pone) < 0.01f) { // sigue el cambio que le pusimos: se le devuelve
                    WF(posTope, orig);
                    Log("Piloto " + ju + ": velocidad que habia quedado cambiada, de vuelta a " + orig.ToString(INV));
                } // otro valor: el juego (u otro programa) ya la cambio, no se toca
            } catch (ErrorJuego) { }
        }
        // The file is removed after one pass, even if some lines could not be restored.
        try { File.Delete(ruta); } catch { }
    }

    static void Repetir(int piloto, int disparo, uint marca, int seg) {
        Efecto e = efectos.Find(x => x.tipo == "repetir" && x.piloto == piloto && x.disparo == disparo);
        // One repeat per player and bit. A second command only moves the end time.
        if (e == null) { e = new Efecto { tipo = "repetir", piloto = piloto, disparo = disparo, marca = marca }; efectos.Add(e); }
        e.hasta = DateTime.UtcNow.AddSeconds(seg);
    }

    static void TickEfectos() {
        if (efectos.Count == 0 || estado != "carrera") return;
        DateTime ahora = DateTime.UtcNow;
        // The loop goes backwards so that RemoveAt(i) does not skip the next entry.
        for (int i = efectos.Count - 1; i >= 0; i--) {
            Efecto e = efectos[i];
            try {
                if (e.tipo == "aplastar") {
                    if (TickAplastar(e, ahora)) efectos.RemoveAt(i);
                    continue;
                }
                // The bit is set again only when both the effect bit (marca) and the trigger bit
                // are clear.
                if (e.tipo == "repetir" && ahora < e.hasta) {
                    long p = Piloto(e.piloto);
                    // No se le vuelve a meter el disparo si el juego todavia lo esta aplicando.
                    if ((U32(p + P_EFFECTS) & e.marca) == 0 && (I32(p + P_TRIGGERS) & e.disparo) == 0)
                        Disparar(e.piloto, e.disparo);
                }
                // When a "repetir" effect expires nothing is undone; it is just dropped.
                if (ahora >= e.hasta) {
                    if (e.tipo == "velocidad") {
                        WF(Piloto(e.piloto) + P_TOPSPEED, e.original);
                        Log("Velocidad del piloto " + e.piloto + " de vuelta a " + e.original.ToString(INV));
                    }
                    if (e.tipo == "soltar") Soltar(e.piloto, e.disparo);
                    efectos.RemoveAt(i);
                    // The file is saved after RemoveAt, so it no longer lists the speed that was
                    // just restored.
                    if (e.tipo == "velocidad") GuardarVelocidades();
                }
            } catch (ErrorJuego) { efectos.RemoveAt(i); }
        }
    }
    // Se deshacen en orden: al cerrar no queda boton apagado o velocidad cambiada.
    static void DeshacerEfectos() {
        // Without a connection or a race, nothing is written to memory. The list and the file are
        // just cleared.
        if (juego == IntPtr.Zero || estado != "carrera") { efectos.Clear(); GuardarVelocidades(); return; }
        foreach (Efecto e in efectos) {
            try {
                if (e.tipo == "velocidad") WF(Piloto(e.piloto) + P_TOPSPEED, e.original);
                else if (e.tipo == "soltar" || e.tipo == "aplastar") Soltar(e.piloto, e.disparo);
            } catch { }
        }
        efectos.Clear(); GuardarVelocidades();
    }

    // ============================================================
    // Pilotos
    // ============================================================
    static bool Existe(int i) {
        int t = U16(Piloto(i));
        // Slots marked with T_BOMBA count as absent, even when the EXISTS bit is set.
        return (t & T_EXISTS) != 0 && (t & T_BOMBA) == 0;
    }

    static void Disparar(int piloto, int bit) {
        long p = Piloto(piloto) + P_TRIGGERS;
        W32(p, I32(p) | bit);
    }
    static void Soltar(int piloto, int bit) {
        long p = Piloto(piloto) + P_TRIGGERS;
        W32(p, I32(p) & ~bit);
    }
    // Aplastar: se dispara y se confirma aparte en TickAplastar. Tiene APLASTAR_ESPERA_SEG para
    // aplastarse de verdad (si el juego borra el disparo, se vuelve a meter) y despues se
    // aguanta APLASTAR_DURA_SEG. Si no salio, se anota en el registro y por que.
    static string Aplastar(int piloto) {
        Efecto e = efectos.Find(x => x.tipo == "aplastar" && x.piloto == piloto);
        // Only phase 1 is extended in place. An effect still in phase 0 goes through the reset
        // below, which restarts its 15 s wait.
        if (e != null && e.fase == 1) { // ya aplastado: se alarga el aguantado, sin volver a empezar de cero
            e.hasta = DateTime.UtcNow.AddSeconds(APLASTAR_DURA_SEG);
            Disparar(piloto, TR_APLASTAR);
            return "ya estaba aplastado: se alarga " + APLASTAR_DURA_SEG + " s";
        }
        long p = Piloto(piloto);
        if (e == null) {
            e = new Efecto { tipo = "aplastar", piloto = piloto, disparo = TR_APLASTAR };
            efectos.Add(e);
        }
        // If the player is already flattened now, libre starts false. The wait then needs to see
        // them stand up before a new flattening counts.
        e.reintentos = 0; e.quien = ordenActual; e.fase = 0; e.libre = !AplastadoAhora(p);
        e.hasta = DateTime.UtcNow.AddSeconds(APLASTAR_ESPERA_SEG);
        Disparar(piloto, TR_APLASTAR);
        return "disparo 0x" + TR_APLASTAR.ToString("x")
             + (e.libre ? "" : " (todavia aplastado del anterior: se aplasta otra vez al levantarse)")
             + " (se confirma aparte en el registro)";
    }
    static bool AplastadoAhora(long p) {
        return (U32(p + P_EFFECTS) & EF_APLASTADO) != 0 && (U16(p + P_UNK046) & 0x80) != 0;
    }
    static bool TickAplastar(Efecto e, DateTime ahora) {
        long ptj = Piloto(e.piloto);
        if (e.fase == 1) { // aguantado: al cumplirse se suelta
            if (ahora < e.hasta) return false;
            Soltar(e.piloto, TR_APLASTAR);
            return true;
        }
        uint ef = U32(ptj + P_EFFECTS); // esperando: tiene que aplastarse de verdad...
        bool ah = AplastadoAhora(ptj);
        // Once a clear reading is seen, it counts for the rest of phase 0.
        if (!ah) e.libre = true;
        if (ah && e.libre) { // ...de verdad, no el que dejo el aplastado anterior
            e.fase = 1; e.hasta = ahora.AddSeconds(APLASTAR_DURA_SEG);
            if (e.reintentos > 0 || e.piloto == 0)
                Log("Aplastado de verdad el piloto " + e.piloto + (e.reintentos > 0
                    ? " (el juego lo habia borrado; entro al reintento " + e.reintentos + ")" : "")
                    + (e.quien != "" ? " [" + e.quien + "]" : ""));
            return false;
        }
        // On timeout the trigger bit is cleared before logging, so a failed attempt never leaves
        // the bit set.
        if (ahora >= e.hasta) { // no se aplico a tiempo: queda anotado cuantos reintentos costo
            Soltar(e.piloto, TR_APLASTAR);
            Log("NO SALIO aplastar en el piloto " + e.piloto + (e.quien != "" ? " [" + e.quien + "]" : "")
                + ": el juego lo borro " + e.reintentos + " veces en " + APLASTAR_ESPERA_SEG + " s ("
                + PorQueNoAplasta(ptj, ef) + ")");
            return true;
        }
        // El juego borro el disparo: se vuelve a probar
        if ((I32(ptj + P_TRIGGERS) & TR_APLASTAR) == 0) { Disparar(e.piloto, TR_APLASTAR); e.reintentos++; }
        return false;
    }
    static string PorQueNoAplasta(long p, uint ef) {
        List<string> m = new List<string>();
        if ((ef & EF_ESTRELLA) != 0) m.Add("con estrella");
        if ((ef & 0x80000000u) != 0) m.Add("en fantasma");
        if ((U16(p + P_LAKITU) & 0x0A) != 0) m.Add("lo estan rescatando");
        if ((ef & 0x03000000u) != 0) m.Add("dando tumbos por un golpe");
        if ((ef & 0x00100004u) != 0) m.Add("en un turbo de rampa o de suelo");
        if ((ef & 0x00020000u) != 0) m.Add("girando por un rayo");
        if ((ef & 0x00010000u) != 0) m.Add("dando tumbos por el terreno");
        if ((ef & 0x00880000u) != 0) m.Add("en otro efecto del juego");
        if ((ef & EF_APLASTADO) != 0) m.Add("todavia aplastado de antes");
        return m.Count > 0 ? string.Join(", ", m.ToArray()) : "efectos 0x" + ef.ToString("x");
    }

    // Disparo directo: aplastar pasa por Aplastar para confirmarse.
    static void DispararA(int piloto, int bit) {
        // Only the flatten bit goes through the confirmed path. Every other bit is set once and
        // left to the game.
        if (bit == TR_APLASTAR) { Aplastar(piloto); return; }
        Disparar(piloto, bit);
    }

    // Si FoxyMK64 se cayo con un aplastado puesto, se quita al conectar.
    static void LimpiarRestos() {
        try {
            // This checks only EXISTS, not T_BOMBA, so every player slot with the bit left on is
            // cleared.
            for (int i = 0; i < 8; i++)
                if ((U16(Piloto(i)) & T_EXISTS) != 0 && (I32(Piloto(i) + P_TRIGGERS) & TR_APLASTAR) != 0) {
                    Soltar(i, TR_APLASTAR);
                    Log("Piloto " + i + ": quitado un aplastado que habia quedado puesto.");
                }
        } catch (ErrorJuego) { }
    }

    static List<int> Rivales() {
        List<int> r = new List<int>();
        // Player 0 is never a rival. An empty list throws, so a command never reports success on 0
        // rivals.
        for (int i = 1; i < 8; i++) if (Existe(i)) r.Add(i);
        if (r.Count == 0) throw new ErrorJuego("no hay rivales en esta carrera");
        return r;
    }
    static long VentanaObjeto() {
        int w = I32(basa + G_ITEMWIN);
        // Any index outside 0..549 means the item window is not set up yet. It throws instead of
        // writing into a computed address.
        if (w < 0 || w >= OBJ_COUNT) throw new ErrorJuego("la ventana de objeto del piloto no esta lista (" + w + ")");
        return basa + G_OBJECTS + w * (long)OBJ_SIZE;
    }

    // Objeto en el casillero del piloto 1: reemplaza lo que traia y deja la ventana lista.
    static string DarObjeto(int id) {
        long hud = basa + G_HUD;
        if (U8(hud + H_FIN) != 0) throw new ErrorJuego("el piloto ya termino la carrera");
        long w = VentanaObjeto();
        int tenia = I16(w + O_TYPE);
        // The held item type is cleared first and O_STATE is written last, after every other field
        // of the window has been reset.
        W16(w + O_TYPE, 0);
        W8(w + O_D6, 0);
        W8(hud + H_OVERRIDE, (byte)id);
        W32(w + O_STATUS, 0);
        Escribir(w + O_FLAGS, new byte[8]);
        W8(w + O_CD, 0);
        W8(w + O_CF, 0);
        W8(w + O_TIMER_ON, 0);
        W8(w + O_D8, 0);
        W16(w + O_STATE, 1);
        return "objeto " + id + (tenia != 0 ? " (tenia el " + tenia + ")" : "");
    }

    // Quitar: vacia el casillero, o corta la ruleta si todavia esta girando.
    static string QuitarObjeto() {
        long w = VentanaObjeto();
        int tipo = I16(w + O_TYPE);
        int fase = I16(w + O_STATE);
        W8(basa + G_HUD + H_OVERRIDE, 0);
        // A held item is just cleared. The roulette is only stopped when nothing is held and the
        // state is in 1..7.
        if (tipo != 0) {
            W16(w + O_TYPE, 0);
            return "tenia el objeto " + tipo;
        }
        // The state is set to 9 and bit 0x2000 is cleared from O_STATUS.
        if (fase >= 1 && fase <= 7) {
            W8(w + O_TIMER_ON, 0);
            W32(w + O_STATUS, I32(w + O_STATUS) & ~0x2000);
            W16(w + O_STATE, 9);
            return "ruleta cortada";
        }
        return "no tenia objeto";
    }

    // ============================================================
    // Pista: teletransportar y cambiar de puesto
    // ============================================================
    static string Teletransporte(string hacia, int puntos) {
        int posIdx = U16(basa + G_PATHINDEX);
        if (posIdx > 3) throw new ErrorJuego("camino de pista no valido");
        int cuenta = U16(basa + G_PATHCOUNT + posIdx * 2);
        int q = U16(basa + G_NEAREST);
        long punto = I64(basa + G_TRACKPATHS + posIdx * 8);
        if (cuenta < 0x14 || cuenta > 5000 || q >= cuenta || punto == 0)
            throw new ErrorJuego("esta pista no tiene camino para teletransportar");
        // The point is clamped to 1..cuenta-2. For example, with cuenta = 400 and q = 390,
        // "adelante 25" lands on 398, and with q = 10, "atras 25" lands on 1.
        int destino = hacia == "adelante" ? Math.Min(cuenta - 2, q + puntos) : Math.Max(1, q - puntos);
        // Clamping can leave the point where it was, for example "adelante" from 398. That is
        // reported as an error, not as a jump of zero.
        if (destino == q) throw new ErrorJuego("el piloto esta pegado a la meta: no hay hacia donde saltar");
        byte[] dst = Leer(punto + destino * 8, 6);
        // Each track point takes 8 bytes, of which the first 6 are three int16 values. The middle
        // one goes into the Y slot of the position.
        float dx = BitConverter.ToInt16(dst, 0), dy = BitConverter.ToInt16(dst, 2), dz = BitConverter.ToInt16(dst, 4);
        long psj = Piloto(0);
        float y0 = F32(psj + P_POS + 4);
        byte[] v = new byte[12];
        Buffer.BlockCopy(BitConverter.GetBytes(dx), 0, v, 0, 4);
        // The player is put 12 units above the track point.
        Buffer.BlockCopy(BitConverter.GetBytes(dy + 12), 0, v, 4, 4); // un poco mas alto que el punto
        Buffer.BlockCopy(BitConverter.GetBytes(dz), 0, v, 8, 4);
        // Velocity is cleared before the position is written. The old position and the current
        // position both get the same value.
        Escribir(psj + P_VEL, new byte[12]); // la velocidad se pone a cero
        Escribir(psj + P_OLDPOS, v);
        Escribir(psj + P_POS, v);
        return "del punto " + q + " al " + destino + " de " + cuenta + " (" + dx.ToString(INV) + ", " + dy.ToString(INV)
            + ", " + dz.ToString(INV) + "; altura antes " + y0.ToString("0.0", INV) + ")";
    }
    // Pone al piloto 1 delante del primero que sigue corriendo, o detras del ultimo.
    static string Puesto(string cual) {
        if (U8(basa + G_HUD + H_FIN) != 0) throw new ErrorJuego("el piloto ya termino la carrera");
        List<int> rivales = new List<int>();
        int r;
        for (r = 0; r < 8; r++) if (Existe(r)) rivales.Add(r);
        if (rivales.Count < 2 || !rivales.Contains(0)) throw new ErrorJuego("no hay rivales en esta carrera");
        int miRango = I32(basa + G_RANK_BY_PLAYER);
        int vueltaMia = I32(basa + G_LAPS);
        bool elPrimero = cual == "primero";
        int rival = -1; // se mueve a un rival que sigue corriendo
        if (elPrimero) {
            if (miRango == 0) return "el piloto ya va primero: no se hace nada";
            int g;
            for (r = 0; r < 8 && rival < 0; r++) {
                // This finds the best-placed rival with fewer than 3 laps. The test g > 0 skips
                // player 0.
                g = I16(basa + G_PLAYER_BY_RANK + r * 2);
                if (g > 0 && g < 8 && rivales.Contains(g) && I32(basa + G_LAPS + g * 4) < 3) rival = g;
            }
            if (rival < 0) throw new ErrorJuego("todos los rivales ya terminaron la carrera");
            // If even the best rival still racing is behind player 0, nothing is moved.
            if (I32(basa + G_RANK_BY_PLAYER + rival * 4) > miRango) return "el piloto ya va delante de todos los que siguen corriendo: no se hace nada";
        } else {
            // The last place index is the number of existing players minus 1. For example, with 8
            // players, place 7 is last.
            if (miRango >= rivales.Count - 1) return "el piloto ya va ultimo: no se hace nada";
            int ultimo = I16(basa + G_PLAYER_BY_RANK + (rivales.Count - 1) * 2);
            if (ultimo <= 0 || ultimo > 7 || !rivales.Contains(ultimo)) throw new ErrorJuego("no encontre al ultimo");
            rival = ultimo;
        }
        int posIdx = U16(basa + G_PATHINDEX + rival * 2);
        if (posIdx > 3) throw new ErrorJuego("camino de pista no valido");
        int cuenta = U16(basa + G_PATHCOUNT + posIdx * 2);
        int q = U16(basa + G_NEAREST + rival * 2);
        int vueltaO = I32(basa + G_LAPS + rival * 4);
        long punto = I64(basa + G_TRACKPATHS + posIdx * 8);
        if (cuenta < 0x14 || cuenta > 5000 || q >= cuenta || punto == 0)
            throw new ErrorJuego("esta pista no tiene camino para mover al piloto");
        if (vueltaO < -1 || vueltaO > 3) throw new ErrorJuego("la vuelta del rival no es la esperada (" + vueltaO + ")");
        // El destino sale del punto de pista del rival; si se pasa de la meta, cae en la
        // vuelta siguiente (delante) o en la anterior (detras).
        string nota = "";
        int destino;
        if (elPrimero) {
            // The target is 12 points ahead of the rival. For example, with cuenta = 400 and q =
            // 395, 407 passes cuenta-2, so it becomes 7 on the rival's next lap, unless that lap
            // would be 3.
            destino = q + PUESTO_DELANTE;
            if (destino > cuenta - 2) {
                if (vueltaO + 1 < 3) { destino = Math.Max(1, destino - cuenta); vueltaO++; nota = " (pasada la meta)"; }
                else { destino = cuenta - 2; nota = " (pegado a la meta: puede quedar a su lado)"; }
            }
        } else {
            // The target is 8 points behind the rival. For example, with q = 3 the result is -5,
            // which becomes min(398, 395) = 395 on the previous lap, down to lap -1.
            destino = q - PUESTO_DETRAS;
            if (destino < 1) {
                if (vueltaO - 1 >= -1) { destino = Math.Min(cuenta - 2, destino + cuenta); vueltaO--; nota = " (antes de la meta)"; }
                else { destino = 1; nota = " (pegado a la salida)"; }
            }
        }
        // A target that ends on lap 3 or later is rejected before anything is written.
        if (vueltaO >= 3) throw new ErrorJuego("ese rival ya termino la carrera");
        byte[] lado = Leer(punto + destino * 8, 6);
        byte[] propio = Leer(punto + q * 8, 6);
        long psj = Piloto(0);
        long pj = Piloto(rival);
        // la altura se corre lo que cambia de un punto de pista al otro, con tope
        float cambioAltura = BitConverter.ToInt16(lado, 2) - BitConverter.ToInt16(propio, 2);
        // The height change between the two track points is capped at ±40, and 4 more units are
        // added on top.
        cambioAltura = Math.Max(-40, Math.Min(40, cambioAltura));
        float qx = F32(pj + P_POS) + BitConverter.ToInt16(lado, 0) - BitConverter.ToInt16(propio, 0);
        float qy = F32(pj + P_POS + 4) + cambioAltura + 4;
        float qz = F32(pj + P_POS + 8) + BitConverter.ToInt16(lado, 4) - BitConverter.ToInt16(propio, 4);
        byte[] pos = new byte[12];
        Buffer.BlockCopy(BitConverter.GetBytes(qx), 0, pos, 0, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(qy), 0, pos, 4, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(qz), 0, pos, 8, 4);
        byte[] rot = Leer(pj + P_ROT, 6);
        byte[] vel = Leer(pj + P_VEL, 12);
        float velRival = F32(pj + P_CURSPEED);
        WF(basa + G_PREV_Z, qz);
        Escribir(psj + P_OLDPOS, pos);
        Escribir(psj + P_POS, pos);
        Escribir(psj + P_ROT, rot);
        Escribir(psj + P_VEL, vel);
        // The rival's current speed is copied only if it is in 0..2000. Rotation and velocity are
        // always copied.
        if (velRival >= 0 && velRival < 2000) WF(psj + P_CURSPEED, velRival); // cualquier otro valor no se copia
        WF(basa + G_PREV_Z, qz);
        W16(basa + G_PATHINDEX, (short)posIdx);
        W16(basa + G_NEAREST, (short)destino);
        W16(psj + P_NEAREST, (short)destino);
        if (vueltaO != vueltaMia) W32(basa + G_LAPS, vueltaO);
        // For example, point 200 of 400 on lap 1 gives a lap percent of 0.5 and a completion of
        // 1.5.
        float pctVuelta = (float)destino / cuenta;
        WF(basa + G_LAP_PCT, pctVuelta);
        WF(basa + G_COMPLETION, vueltaO + pctVuelta);
        // The points passed are lap × points per path + target. For example, 1 × 400 + 200 = 600.
        W32(basa + G_TRAVERSED, vueltaO * cuenta + destino);
        return (elPrimero ? "delante" : "detras") + " del piloto " + rival + " (iba en el puesto " + (miRango + 1)
             + " de " + rivales.Count + "; vuelta " + vueltaMia + " -> " + vueltaO + ", punto " + destino + " de " + cuenta
             + ", el rival en el " + q + ")" + nota;
    }

    // ============================================================
    // Ordenes
    // ============================================================
    static int Segundos(string dato, int porDefecto) {
        int s; if (!int.TryParse(dato, out s)) return porDefecto;
        // Clamped to 1..120 seconds. For example, "300" becomes 120 and "0" becomes 1, while text
        // that is not a number gives porDefecto.
        return Math.Max(1, Math.Min(120, s));
    }

    static string Ejecutar(string accion, string dato) {
        // Spaces split the data field. t is the first word and n the second; any further words are
        // ignored.
        string[] p = dato.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string t = p.Length > 0 ? p[0] : "";
        string n = p.Length > 1 ? p[1] : "";
        switch (accion) {
            case "aviso":
                return "sin letrero (el juego no los tiene)";
            case "objeto":
                if (!OBJETOS.ContainsKey(t)) throw new ErrorJuego("objeto desconocido: " + t);
                return DarObjeto(OBJETOS[t]);
            case "quitarobjeto":
                return QuitarObjeto();
            case "aplastar": return Aplastar(0);
            case "trompo": case "derrape": case "voltereta": case "golpe": case "volar":
            case "encoger": case "turbo": case "fantasma":
                DispararA(0, DISPAROS[accion]); return "disparo 0x" + DISPAROS[accion].ToString("x");
            // With no number the trigger is set once. With a number the star is repeated for that
            // many seconds, 10 by default if the number cannot be read.
            case "estrella": Disparar(0, TR_ESTRELLA); if (t != "") {int s = Segundos(t, 10); Repetir(0, TR_ESTRELLA, EF_ESTRELLA, s); return "estrella " + s + " s";} return "estrella";
            case "superturbo":
                {int s = Segundos(t, 10); Disparar(0, TR_HONGO); Repetir(0, TR_HONGO, EF_TURBO, s); return "turbo seguido " + s + " s";}
            case "rapido": { int s = Segundos(t, 15); Velocidad(0, 1.5f, s); return "velocidad maxima x1.5 " + s + " s"; }
            case "lento": { int s = Segundos(t, 15); Velocidad(0, 0.5f, s); return "velocidad maxima x0.5 " + s + " s"; }
            case "frenazo": {
                long psj = Piloto(0);
                Escribir(psj + P_VEL, new byte[12]);
                WF(psj + P_PROPULSION, 0);
                WF(psj + P_CURSPEED, 0);
                return "velocidad a cero";
            }
            case "rivales":
                List<int> rivales = Rivales();
                if (t == "rapidos" || t == "lentos") {
                    // Rivals go to 1.4x, not the 1.5x used for player 0. The number of seconds is
                    // the second word.
                    int s = Segundos(n, 15);
                    foreach (int i in rivales) Velocidad(i, t == "rapidos" ? 1.4f : 0.5f, s);
                    return rivales.Count + " rivales " + t + " " + s + " s";
                }
                if (!DISPAROS.ContainsKey(t)) throw new ErrorJuego("efecto desconocido para los rivales: " + t);
                foreach (int i in rivales) DispararA(i, DISPAROS[t]);
                return rivales.Count + " rivales, disparo 0x" + DISPAROS[t].ToString("x");
            case "todos": {
                if (!DISPAROS.ContainsKey(t)) throw new ErrorJuego("efecto desconocido: " + t);
                int a = 0; for (int i = 0; i < 8; i++) if (Existe(i)) { DispararA(i, DISPAROS[t]); a++; }
                return a + " pilotos, disparo 0x" + DISPAROS[t].ToString("x");
            }
            case "lider": {
                int l = I16(basa + G_PLAYER_BY_RANK);
                if (l < 0 || l > 7 || !Existe(l)) throw new ErrorJuego("no encontre al lider");
                Disparar(l, TR_VOLTERETA); return "lider = piloto " + l;
            }
            case "puesto":
                if (t != "primero" && t != "ultimo") throw new ErrorJuego("puesto: primero o ultimo");
                return Puesto(t);
            case "teletransporte":
                if (t != "atras" && t != "adelante") throw new ErrorJuego("teletransporte: atras o adelante");
                int puntos;
                // The default is 25 points, then clamped to 5..80.
                if (!int.TryParse(n, out puntos)) puntos = 25;
                return Teletransporte(t, Math.Max(5, Math.Min(80, puntos)));
            default:
                throw new ErrorJuego("accion desconocida: " + accion);
        }
    }

    static int filaHecho = 0; // numero de la ultima orden atendida

    // Orden que ya se anoto EN ESPERA: se avisa una sola vez.
    static int avisadaEspera = 0;

    static void AtenderOrdenes() {
        string txt = LeerArchivo(Path.Combine(carpeta, "foxy_entrada.txt"));
        if (txt.Length == 0) return;
        // The output file is written only if this pass moved filaHecho.
        int inicio = filaHecho;
        foreach (string l in txt.Split('\n')) {
            string[] c = l.Trim().Split('|');
            // A line is a command only if it has at least 5 fields and ends with "#". A line still
            // being written by the other program is skipped until it is complete.
            if (c.Length < 5 || c[c.Length - 1] != "#") continue; // a medio escribir o no es una orden
            int num;
            // A number at or below filaHecho is never run again, even if the line is changed.
            if (!int.TryParse(c[0], out num) || num <= filaHecho) continue; // las ordenes viejas nunca se aplican
            string a = c[1].Trim().ToLowerInvariant();
            string n = c[2].Trim().ToLowerInvariant();
            string quien = num + " " + a + (n != "" ? " " + n : "") + " (" + c[3].Trim() + ")";
            if (estado == "menu") { // se anota una sola vez
                // In the menu the loop breaks without moving filaHecho. This and all later
                // commands run once a race starts, and each is logged only once.
                if (avisadaEspera != num) { avisadaEspera = num; Log("EN ESPERA " + quien + ": sale al empezar la proxima carrera"); }
                break; // todas quedan
            }
            // filaHecho moves on before the command runs. A failed command is logged and never
            // retried.
            filaHecho = num;
            // While the game is closed or not supported, commands are used up and discarded, not
            // kept for later.
            if (estado != "carrera") { Log("DESCARTADA " + quien + ": no hay carrera en marcha (" + estado + ")"); continue; }
            // Item commands only join the queue here. Being queued already counts as handled for
            // filaHecho.
            if (a == "objeto") { ObjetoAFila(num, n.Split(' ')[0], quien); continue; } // cola: salen de a una, cada una en su casillero libre
            ordenActual = quien;
            try {
                Log("OK " + quien + ": " + Ejecutar(a, n));
            } catch (ErrorJuego e) {
                Log("ERROR " + quien + ": " + e.Message);
            } catch (Exception e) {
                Log("ERROR " + quien + ": " + e.GetType().Name + " " + e.Message);
            }
            ordenActual = "";
        }
        // foxy_salida.txt holds only the highest number handled.
        if (filaHecho != inicio) EscribirArchivo(Path.Combine(carpeta, "foxy_salida.txt"), filaHecho.ToString(INV));
    }

    // ============================================================
    // Fila de objetos: salen de a uno, cuando el casillero esta libre, y cada clave
    // de objeto espera su turno ante las demas.
    // ============================================================
    class ObjetoPendiente { public int id; public string clave, quien; public int fallos; }
    static List<ObjetoPendiente> filaObjetos = new List<ObjetoPendiente>();
    static readonly Dictionary<string, long> ultimaEntrega = new Dictionary<string, long>();
    static long entregas = 0;
    static DateTime proximoObjeto = DateTime.MinValue;

    /// <summary>
    /// The id kept here is the command number, which VaciarFilaObjetos lists when the queue is
    /// dropped.
    /// </summary>
    static void ObjetoAFila(int id, string clave, string quien) {
        if (!OBJETOS.ContainsKey(clave)) { Log("ERROR " + quien + ": objeto desconocido: " + clave); return; }
        if (filaObjetos.Count >= MAX_OBJETOS_EN_FILA) {
            Log("DESCARTADA " + quien + ": la fila de objetos esta llena (" + MAX_OBJETOS_EN_FILA + ")");
            return;
        }
        filaObjetos.Add(new ObjetoPendiente { id = id, clave = clave, quien = quien });
        Log("EN FILA " + quien + ": " + filaObjetos.Count + " objeto(s) en la fila");
        TickObjetos();
    }
    // El siguiente es el de la clave entregada hace mas tiempo (o nunca entregada).
    static int SiguienteObjeto(List<ObjetoPendiente> fila, Dictionary<string, long> ultima) {
        int m = -1; long turno = long.MaxValue;
        for (int i = 0; i < fila.Count; i++) {
            // A key never handed out ranks as -1, ahead of every key that has a delivery count.
            long u; if (!ultima.TryGetValue(fila[i].clave, out u)) u = -1;
            // The strict < keeps the earliest queued entry on a tie. For example, with [rojo,
            // rojo, azul] and rojo already given out, azul comes next, then the first rojo.
            if (u < turno) { m = i; turno = u; }
        }
        return m;
    }
    static ObjetoPendiente SacarSiguiente(List<ObjetoPendiente> fila, Dictionary<string, long> ultima, ref long cuenta) {
        int i = SiguienteObjeto(fila, ultima);
        if (i < 0) return null;
        ObjetoPendiente o = fila[i];
        fila.RemoveAt(i);
        // Each delivery stamps its key with the next counter value, so that key goes to the back
        // of the rotation.
        ultima[o.clave] = ++cuenta;
        // When the queue is empty, the history and counter are reset, so the next batch starts
        // with no priority.
        if (fila.Count == 0) { ultima.Clear(); cuenta = 0; }
        return o;
    }

    // Libre: el piloto sigue corriendo, la ventana esta lista y no hay objeto ni ruleta en marcha.
    static bool CasillaLibre() {
        if (U8(basa + G_HUD + H_FIN) != 0) return false;
        int v = I32(basa + G_ITEMWIN);
        if (v < 0 || v >= OBJ_COUNT) return false;
        long w = basa + G_OBJECTS + v * (long)OBJ_SIZE;
        // O_STATE 1 counts as busy. That is the value DarObjeto leaves, so a freshly given item
        // blocks the next one.
        return (I32(w + O_FLAGS) & 4) == 0 && I16(w + O_TYPE) == 0 && I16(w + O_STATE) != 1;
    }

    static void TickObjetos() {
        if (filaObjetos.Count == 0 || estado != "carrera" || juego == IntPtr.Zero) return;
        DateTime ahora = DateTime.UtcNow;
        // After a delivery the next one waits at least 600 ms, 2 s after a failed give, and 1 s
        // after a failed check.
        if (ahora < proximoObjeto) return; // todavia no termino la espera del anterior
        try {
            if (!CasillaLibre()) return;
            int i = SiguienteObjeto(filaObjetos, ultimaEntrega);
            // This chooses the same entry that SacarSiguiente removes below. Neither the queue nor
            // the history changes in between.
            ObjetoPendiente o = filaObjetos[i];

            string sal;
            try {
                sal = DarObjeto(OBJETOS[o.clave]);
            } catch (ErrorJuego e) {
                proximoObjeto = ahora.AddSeconds(2);
                // A failed give keeps the entry in place, so the same item is tried again. After
                // the fifth failure it is dropped.
                if (++o.fallos >= 5) { filaObjetos.RemoveAt(i); Log("ERROR " + o.quien + ": " + e.Message + " (se quita de la fila tras 5 intentos)"); }
                return;
            }
            SacarSiguiente(filaObjetos, ultimaEntrega, ref entregas);
            proximoObjeto = ahora.AddMilliseconds(OBJETO_ESPACIO_MS);
            Log("OK " + o.quien + ": " + sal + " (de la fila; quedan " + filaObjetos.Count + ")");
        } catch (ErrorJuego) { proximoObjeto = ahora.AddSeconds(1); } // se reintenta en un segundo
    }
    static void VaciarFilaObjetos(string porque) {
        if (filaObjetos.Count == 0) return;
        StringBuilder ids = new StringBuilder();
        foreach (ObjetoPendiente o in filaObjetos) ids.Append(ids.Length > 0 ? ", " : "").Append(o.id);
        Log("Fila de objetos vaciada (" + porque + "): se pierden " + filaObjetos.Count + " (ordenes " + ids + ")");
        filaObjetos.Clear();
        ultimaEntrega.Clear(); entregas = 0;
    }

    // ============================================================
    // Inicio del programa y bucle principal
    // ============================================================
    static int Main(string[] args) {
        if (args.Length < 1) { Console.Error.WriteLine("FoxyMK64 " + VERSION + ". Uso: foxy-mk64.exe <carpeta de ordenes> [--hijo]"); return 2; }
        carpeta = Path.GetFullPath(args[0]);

        bool creada;
        // A named mutex allows only one instance per session. The first process holds it until it
        // exits.
        Mutex mutex = new Mutex(true, "FoxyLiveTools-FoxyMK64", out creada);
        if (!creada) { Console.Error.WriteLine("FoxyMK64 ya esta abierto."); return 3; }

        try { Directory.CreateDirectory(carpeta); }
        catch (Exception e) { Console.Error.WriteLine("No puedo usar la carpeta: " + e.Message); return 2; }

        // Con --hijo, cuando se cierra la entrada estandar (termino el programa que lo abrio),
        // FoxyMK64 termina solo.
        if (Array.IndexOf(args, "--hijo") >= 0) {
            // Console.In.Read returns -1 at end of input, and that ends the program. The thread is
            // a background thread, so it never keeps the process alive.
            new Thread(() => { try { while (Console.In.Read() >= 0) { } } catch { } salir = true; }) { IsBackground = true }.Start();
        }
        // Cancelling the default handling lets Ctrl+C end the loop normally, so the cleanup below
        // runs.
        Console.CancelKeyPress += delegate(object s, ConsoleCancelEventArgs e) { e.Cancel = true; salir = true; };

        // If the file is missing or cannot be read, this starts from 0.
        int.TryParse(LeerArchivo(Path.Combine(carpeta, "foxy_salida.txt")).Trim(), out filaHecho);
        int viejas = 0;
        // Every complete command numbered above the saved number is marked done without being run.
        foreach (string l in LeerArchivo(Path.Combine(carpeta, "foxy_entrada.txt")).Split('\n')) {
            string[] c = l.Trim().Split('|');
            int n;
            if (c.Length >= 5 && c[c.Length - 1] == "#" && int.TryParse(c[0], out n) && n > filaHecho) { filaHecho = n; viejas++; }
        }
        if (viejas > 0) { // no se aplican las de una sesion anterior
            EscribirArchivo(Path.Combine(carpeta, "foxy_salida.txt"), filaHecho.ToString(INV));
            Log("Se saltan " + viejas + " orden(es) pendiente(s) de una sesion anterior (hasta la " + filaHecho + ")");
        }
        Log("FoxyMK64 " + VERSION + " abierto. Ultima orden hecha: " + filaHecho);

        DateTime ultimaMira = DateTime.MinValue, ultimoIntento = DateTime.MinValue;
        while (!salir) {
            DateTime ahora = DateTime.UtcNow;
            try {
                // While disconnected, a connection attempt is made every 2 s. While connected,
                // Conectar runs every 1 s to notice that the game has closed.
                if ((juego == IntPtr.Zero ? (ahora - ultimoIntento).TotalSeconds >= 2 : (ahora - ultimoIntento).TotalSeconds >= 1)) {
                    ultimoIntento = ahora;
                    Conectar();
                }
                LeerEstado();
                AtenderOrdenes();
                TickObjetos();
                TickEfectos();
                // foxy_vivo.txt holds "version|state" and is refreshed every 2 s. It is deleted on
                // a normal exit.
                if ((ahora - ultimaMira).TotalSeconds >= 2) {
                    ultimaMira = ahora;
                    EscribirArchivo(Path.Combine(carpeta, "foxy_vivo.txt"), VERSION + "|" + estado);
                }
            } catch (Exception e) {
                Log("ERROR en el bucle: " + e.GetType().Name + " " + e.Message);
            }
            // One pass every 100 ms or so. This is how often commands, the item queue and effects
            // are checked.
            Thread.Sleep(100);
        }

        // Antes de cerrar: nada queda puesto en el juego
        try { DeshacerEfectos(); } catch { }
        VaciarFilaObjetos("FoxyMK64 se cierra");
        try { File.Delete(Path.Combine(carpeta, "foxy_vivo.txt")); } catch { }
        Log("FoxyMK64 cerrado.");
        // This keeps the mutex reachable until this point, so it is not collected and released
        // while the loop is still running.
        GC.KeepAlive(mutex);
        return 0;
    }

    class ErrorJuego : Exception { public ErrorJuego(string m) : base(m) { } }
}
